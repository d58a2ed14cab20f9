namespace Privivio.Data;

/// <summary>
/// Marks the context that a data-access object works on.
/// </summary>
public interface IDaoContext
{
}
