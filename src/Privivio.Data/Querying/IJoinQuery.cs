namespace Privivio.Data.Querying;

/// <summary>
/// A join query of any type arguments, as a parent holds its child.
/// </summary>
public interface IJoinQuery
{
}
