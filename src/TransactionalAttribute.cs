using System.Data;

namespace IxneLio.Core.CQRS.Application;

/// <summary>
/// Marks a command or query to be executed within a transaction.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class TransactionalAttribute : Attribute
{
    public TransactionalAttribute(TransactionMode mode = TransactionMode.Required)
    {
        Mode = mode;
    }

    public TransactionMode Mode { get; }
    /// <summary>
    /// Unspecified leaves the isolation level to whichever code opens the transaction.
    /// </summary>
    public IsolationLevel IsolationLevel { get; set; } = IsolationLevel.Unspecified;
}
