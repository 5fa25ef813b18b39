/*
 * Marked [Transactional], so TransactionBehavior runs it inside a database transaction.
 */
namespace IxneLio.Core.CQRS.Application;

[Transactional]
public record ProcessInternalCommandsCommand : ICommand<IEnumerable<object>>;
