using System.Linq.Expressions;

namespace Privivio.Data.Querying;

/// <summary>
/// One navigation to load: the lambda from the origin type to the included type, and the
/// navigation to load next from the included entities, if any.
/// </summary>
public interface IIncludeInformation
{
    Type GetIncludeType();

    Type GetOriginType();

    Expression<Func<TOrigin, TInclude>> GetExpression<TOrigin, TInclude>();

    IIncludeInformation? ThenIncludeInformation { get; }

    bool AsSplitQuery { get; }
}
