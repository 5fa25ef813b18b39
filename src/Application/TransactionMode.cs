namespace IxneLio.Core.CQRS.Application;

public enum TransactionMode
{
    /// <summary>
    /// Joins the open transaction, or opens one when there is none.
    /// </summary>
    Required,
}
