/*
 * Matches rows with no ProcessedDate. Success and failure both set that date, so either outcome
 * drops a row from later runs.
 */
using Ardalis.Specification;

namespace IxneLio.Core.CQRS.Domain.InternalCommandSpecifications;

public class GetUnprocessedCommands : Specification<InternalCommand>
{
    public GetUnprocessedCommands()
    {
        Query.Where(c => c.ProcessedDate == null);
    }
}
