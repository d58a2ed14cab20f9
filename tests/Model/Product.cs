/*
 * A test entity: a product with an id and a name.
 */
using Privivio.Data.Models;

namespace Privivio.Data.EntityFramework.Tests.Model;

public class Product : IEntity
{
    public string Id { get; set; } = "";

    public DateTime Update { get; set; }

    public string Name { get; set; } = "";
}
