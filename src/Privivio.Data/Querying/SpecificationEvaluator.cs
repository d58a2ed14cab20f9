/*
 * Builds queries from specifications. It filters by the criteria, then hands the includes to an
 * evaluator, or it groups the rows and maps each group.
 */
using System.Linq.Expressions;
using Privivio.Data.Models;

namespace Privivio.Data.Querying;

/// <summary>
/// Turns a specification into a query.
/// </summary>
public static class SpecificationEvaluator<T> where T : class, IEntity
{
    public static IQueryable<T> GetQuery(IQueryable<T> query, ISpecification<T> spec,
        IIncludeEvaluator<T> includeEvaluator)
    {
        // With no criteria the query is left unfiltered and every row matches; the filter is
        // applied before the includes.
        if (spec.Criteria is not null) query = query.Where(spec.Criteria);
        return includeEvaluator.Include(query, spec.Includes);
    }

    public static IQueryable<TS> GetGroupBy<TKey, TS>(IQueryable<T> query, Expression<Func<T, TKey>> groupBy,
        Expression<Func<IGrouping<TKey, T>, TS>> mapper)
    {
        // Example: grouping orders under 10 by CustomerId and summing gives (c1, 5) and (c2, 7).
        return query.GroupBy(groupBy).Select(mapper);
    }
}
