/*
 * Entry point for sending commands: one overload returns the handler's result, the other only
 * completes.
 */
namespace IxneLio.Core.CQRS.Application;

public interface IExecutor
{
    Task<TResult> ExecuteCommandAsync<TResult>(ICommand<TResult> command, CancellationToken cancellationToken = default);

    Task ExecuteCommandAsync(ICommand command, CancellationToken cancellationToken = default);
}
