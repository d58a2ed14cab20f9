/*
 * A settable specification; Includes has no setter, so includes are added to the list it starts
 * with.
 */
using System.Linq.Expressions;

namespace Privivio.Data.Querying;

public class Specification<T> : ISpecification<T>
{
    public Expression<Func<T, bool>>? Criteria { get; set; }

    public List<IIncludeInformation> Includes { get; } = new();

    public bool AsSplitQuery { get; set; }
}
