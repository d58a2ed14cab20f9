namespace Privivio.Data.EntityFramework.Tests.Model;

/// <summary>
/// A row of a join query: a customer's order, and at the second level the product's name.
/// </summary>
public class JoinRow
{
    public string CustomerName { get; set; } = "";

    public int Amount { get; set; }

    public string ProductId { get; set; } = "";

    public string ProductName { get; set; } = "";
}
