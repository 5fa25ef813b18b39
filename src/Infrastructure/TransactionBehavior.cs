/*
 * Wraps each MediatR request. A request whose type lacks TransactionalAttribute, or one that
 * arrives while a transaction is already open, simply runs. Otherwise it opens a transaction with
 * the attribute's isolation level, runs the handler, saves the tracked changes, then commits.
 */
using System.Reflection;
using IxneLio.Core.CQRS.Application;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace IxneLio.Core.CQRS.Infrastructure;

/// <summary>
/// Runs a [Transactional] request in the open transaction, else in a new one that saves its changes.
/// </summary>
internal class TransactionBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull
{
    private readonly DbContext _dbContext;

    public TransactionBehavior(DbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        var attribute = request.GetType().GetCustomAttribute<TransactionalAttribute>();
        // A nested call joins the outer transaction and neither saves nor commits; the outermost
        // call owns the transaction.
        if (attribute is null || _dbContext.Database.CurrentTransaction is not null)
        {
            return await next();
        }

        // If next or SaveChangesAsync throws, the transaction is disposed without a commit, so the
        // handler's changes are rolled back; the tests rely on this with Row(0, true).
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(attribute.IsolationLevel, cancellationToken);
        var response = await next();
        // Saving before committing writes the handler's tracked changes inside the transaction
        // being committed.
        await _dbContext.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return response;
    }
}
