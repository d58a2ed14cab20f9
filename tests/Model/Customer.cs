/*
 * A test entity: a customer with a name and its orders, which includes can load.
 */
using Privivio.Data.Models;

namespace Privivio.Data.EntityFramework.Tests.Model;

public class Customer : IEntity
{
    public string Id { get; set; } = "";

    public DateTime Update { get; set; }

    public string Name { get; set; } = "";

    public List<Order> Orders { get; set; } = new();
}
