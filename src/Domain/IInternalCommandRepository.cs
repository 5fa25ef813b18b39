/*
 * Loads the stored internal commands that match a given Ardalis specification, returned as a list.
 */
using Ardalis.Specification;

namespace IxneLio.Core.CQRS.Domain;

public interface IInternalCommandRepository
{
    Task<List<InternalCommand>> ListAsync(ISpecification<InternalCommand> specification, CancellationToken cancellationToken = default);
}
