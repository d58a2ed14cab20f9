/*
 * A test entity: an order of an amount of one product by one customer, each tied by id and a
 * navigation.
 */
using Privivio.Data.Models;

namespace Privivio.Data.EntityFramework.Tests.Model;

public class Order : IEntity
{
    public string Id { get; set; } = "";

    public DateTime Update { get; set; }

    public int Amount { get; set; }

    public string CustomerId { get; set; } = "";

    public Customer? Customer { get; set; }

    public string ProductId { get; set; } = "";

    public Product? Product { get; set; }
}
