namespace Privivio.Data.Models;

/// <summary>
/// An entity that the data-access object stores: it is found by its id, and its Update holds the
/// time of its last update.
/// </summary>
public interface IEntity
{
    string Id { get; }

    DateTime Update { get; set; }
}
