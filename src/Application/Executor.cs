/*
 * Implements IExecutor by passing each command to MediatR's ISender. The request therefore runs
 * through the registered pipeline behaviors, such as TransactionBehavior, before it reaches its
 * handler.
 */
using MediatR;

namespace IxneLio.Core.CQRS.Application;

internal class Executor : IExecutor
{
    private readonly ISender _sender;

    public Executor(ISender sender)
    {
        _sender = sender;
    }

    public Task<TResult> ExecuteCommandAsync<TResult>(ICommand<TResult> command, CancellationToken cancellationToken = default) =>
        _sender.Send(command, cancellationToken);

    public Task ExecuteCommandAsync(ICommand command, CancellationToken cancellationToken = default) =>
        _sender.Send(command, cancellationToken);
}
