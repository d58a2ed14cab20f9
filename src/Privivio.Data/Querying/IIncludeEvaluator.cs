using Privivio.Data.Models;

namespace Privivio.Data.Querying;

/// <summary>
/// Applies a specification's includes to a query.
/// </summary>
public interface IIncludeEvaluator<T> where T : class, IEntity
{
    IQueryable<T> Include(IQueryable<T> query, List<IIncludeInformation> includes);
}
