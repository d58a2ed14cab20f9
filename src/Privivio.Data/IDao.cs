namespace Privivio.Data;

/// <summary>
/// A data-access object over one context. It owns the context, so disposing it disposes the
/// context.
/// </summary>
public interface IDao<TDbContext> : IDisposable, IAsyncDisposable
{
}
