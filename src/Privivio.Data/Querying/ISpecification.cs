using System.Linq.Expressions;

namespace Privivio.Data.Querying;

/// <summary>
/// What a query asks for: the rows that match Criteria, or every row where it is null, with the
/// related entities of Includes loaded.
/// </summary>
public interface ISpecification<T>
{
    Expression<Func<T, bool>>? Criteria { get; }

    List<IIncludeInformation> Includes { get; }

    bool AsSplitQuery { get; }
}
