using System.Linq.Expressions;

namespace Privivio.Data.Querying;

/// <summary>
/// Joins the rows of T1 that match Criteria1 with those of T2 that match Criteria2 on equal keys,
/// maps each pair to TSelect and keeps those that match CriteriaResult. A Child joins these rows
/// further, so its T1 is this TSelect; the last level's TSelect is TFinal.
/// </summary>
public interface IJoinQuery<T1, T2, TKey, TSelect, TFinal> : IJoinQuery
{
    Expression<Func<T1, bool>> Criteria1 { get; }

    Expression<Func<T2, bool>> Criteria2 { get; }

    Expression<Func<T1, TKey>> KeySelector1 { get; }

    Expression<Func<T2, TKey>> KeySelector2 { get; }

    Expression<Func<T1, T2, TSelect>> Mapper { get; }

    Expression<Func<TSelect, bool>> CriteriaResult { get; }

    IJoinQuery? Child { get; }
}
