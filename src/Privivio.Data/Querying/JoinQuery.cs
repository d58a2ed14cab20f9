using System.Linq.Expressions;

namespace Privivio.Data.Querying;

/// <summary>
/// A settable join query whose expressions must all be given when it is built. Child may chain a
/// further join whose first input is this level's TSelect rows.
/// </summary>
public class JoinQuery<T1, T2, TKey, TSelect, TFinal> : IJoinQuery<T1, T2, TKey, TSelect, TFinal>
{
    public required Expression<Func<T1, bool>> Criteria1 { get; set; }

    public required Expression<Func<T2, bool>> Criteria2 { get; set; }

    public required Expression<Func<T1, TKey>> KeySelector1 { get; set; }

    public required Expression<Func<T2, TKey>> KeySelector2 { get; set; }

    public required Expression<Func<T1, T2, TSelect>> Mapper { get; set; }

    public required Expression<Func<TSelect, bool>> CriteriaResult { get; set; }

    /// <summary>
    /// Left null on the last level, as in the one-level test.
    /// </summary>
    public IJoinQuery? Child { get; set; }
}
