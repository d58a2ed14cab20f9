/*
 * Applies a list of include descriptions to an Entity Framework query, turning their runtime types
 * into generic type arguments through reflection. Each description adds an Include and then
 * recursively chains ThenInclude for its nested descriptions. The previous step's navigation type
 * chooses between the reference and collection ThenInclude forms. Any step that yields null makes
 * the whole call throw.
 */
using System.Collections.Generic;
using System.Linq;
using Privivio.Data.Models;
using Privivio.Data.Querying;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Privivio.Data.EntityFramework.Querying;

public class EntityFrameworkIncludeEvaluator<T> : IIncludeEvaluator<T> where T : class, IEntity
{
    /// <summary>
    /// Includes are folded in list order. An empty list returns the query unchanged, and a null
    /// result from any include throws InvalidOperationException.
    /// </summary>
    public IQueryable<T> Include(IQueryable<T> query, List<IIncludeInformation> includes)
        => includes.Aggregate(query, (current, includeInformation) => Include(current, includeInformation, includeInformation.GetIncludeType()) ?? throw new System.InvalidOperationException());

    private IQueryable<T>? Include(IQueryable<T> query, IIncludeInformation includeInformation, System.Type include)
    {
        // The lookup is by method name, so renaming IncludeGeneric makes this null and Include
        // throws.
        var genericMethod = GetType().GetMethod("IncludeGeneric", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            ?.MakeGenericMethod(include);

        return genericMethod?.Invoke(this, parameters: new object[] { query, includeInformation }) as IQueryable<T>;
    }

    private IQueryable<T>? IncludeGeneric<TInclude>(IQueryable<T> query, IIncludeInformation includeInformation)
    {
        IQueryable<T>? result = query.Include(includeInformation.GetExpression<T, TInclude>());

        if (includeInformation.ThenIncludeInformation is not null)
        {
            result = ThenInclude(query: result, includeInformation: includeInformation.ThenIncludeInformation,
                origin: includeInformation.ThenIncludeInformation.GetOriginType(), include: includeInformation.ThenIncludeInformation.GetIncludeType());
        }

        // Split querying comes only from the top-level description and is applied after the
        // ThenInclude chain. AsSplitQuery returns a plain IQueryable, which would fail the
        // includable casts in ThenIncludeGeneric.
        return includeInformation.AsSplitQuery && result is not null ? result.AsSplitQuery() : result;
    }

    private IQueryable<T>? ThenInclude(IQueryable<T> query, IIncludeInformation includeInformation, System.Type origin, System.Type include)
    {
        var genericMethod = GetType().GetMethod("ThenIncludeGeneric", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            ?.MakeGenericMethod(origin, include);

        return genericMethod?.Invoke(this, parameters: new object[] { query, includeInformation }) as IQueryable<T>;
    }

    private IQueryable<T>? ThenIncludeGeneric<TOrigin, TInclude>(IQueryable<T> query, IIncludeInformation includeInformation)
    {
        IQueryable<T>? result;
        // This matches when the previous navigation was a single reference of type TOrigin.
        if (query is IIncludableQueryable<T, TOrigin> thenIncludable)
        {
            result = thenIncludable.ThenInclude(includeInformation.GetExpression<TOrigin, TInclude>());
        }
        else
        {
            // Otherwise the previous navigation is treated as a collection of TOrigin. If neither
            // cast matches, the result is null.
            result = (query as IIncludableQueryable<T, IEnumerable<TOrigin>>)?.ThenInclude(includeInformation.GetExpression<TOrigin, TInclude>());
        }

        if (includeInformation.ThenIncludeInformation is null)
            return result;

        // Recursion stops on a null result, which then propagates up to the throw in Include.
        if (result is not null)
        {
            result = ThenInclude(query: result, includeInformation: includeInformation.ThenIncludeInformation,
                origin: includeInformation.ThenIncludeInformation.GetOriginType(), include: includeInformation.ThenIncludeInformation.GetIncludeType());
        }

        return result;
    }
}
