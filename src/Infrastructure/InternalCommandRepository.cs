/*
 * Implements the command repository on whatever DbContext the container resolves, which AddCqrs
 * maps to the caller's context.
 */
using Ardalis.Specification;
using IxneLio.Core.CQRS.Domain;
using Microsoft.EntityFrameworkCore;

namespace IxneLio.Core.CQRS.Infrastructure;

internal class InternalCommandRepository : IInternalCommandRepository
{
    private readonly DbContext _dbContext;

    public InternalCommandRepository(DbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public Task<List<InternalCommand>> ListAsync(ISpecification<InternalCommand> specification, CancellationToken cancellationToken = default) =>
        WhereEvaluator.Instance.GetQuery(_dbContext.Set<InternalCommand>(), specification).ToListAsync(cancellationToken);
}
