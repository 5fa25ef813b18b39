/*
 * Commands are MediatR requests, so MediatR scanning finds their handlers; ICommandHandler ties
 * each command to its result type.
 */
using MediatR;

namespace IxneLio.Core.CQRS.Application;

public interface ICommand : IRequest;

public interface ICommand<out TResult> : IRequest<TResult>;

public interface ICommandHandler<in TCommand, TResult> : IRequestHandler<TCommand, TResult>
    where TCommand : ICommand<TResult>;
