/*
 * An example entity: an author, kept by id with its last update time.
 */
using Privivio.Data.Models;

namespace Privivio.Data.EntityFramework.Example;

public class Author : IEntity
{
    public string Id { get; set; } = "";

    public DateTime Update { get; set; }

    public string Name { get; set; } = "";
}
