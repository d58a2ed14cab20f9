using System.Linq.Expressions;

namespace Privivio.Data.Querying;

/// <summary>
/// One navigation to load, given by its lambda from TOrigin to TInclude.
/// </summary>
public class IncludeInformation<TOrigin, TInclude> : IIncludeInformation
{
    private readonly Expression<Func<TOrigin, TInclude>> _expression;

    public IncludeInformation(Expression<Func<TOrigin, TInclude>> expression)
    {
        _expression = expression;
    }

    public IIncludeInformation? ThenIncludeInformation { get; set; }

    public bool AsSplitQuery { get; set; }

    public Type GetIncludeType() => typeof(TInclude);

    public Type GetOriginType() => typeof(TOrigin);

    /// <summary>
    /// The evaluator asks with the types that GetOriginType and GetIncludeType give, so the cast
    /// holds.
    /// </summary>
    public Expression<Func<TA, TB>> GetExpression<TA, TB>() => (Expression<Func<TA, TB>>)(LambdaExpression)_expression;
}
