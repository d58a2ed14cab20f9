/*
 * Checks that specification includes load navigations. The cases are a single reference, and a
 * collection with a reference on each element, with split queries off, set on the include or set
 * on the specification.
 */
using Privivio.Data.EntityFramework.Tests.Model;
using Privivio.Data.Querying;

namespace Privivio.Data.EntityFramework.Tests;

public class IncludeTests : DaoTestBase
{
    [Fact]
    public async Task IncludesAReference()
    {
        await SeedAsync();
        var spec = new Specification<Order> { Criteria = o => o.Id == "o3" };
        spec.Includes.Add(new IncludeInformation<Order, Customer?>(o => o.Customer));

        // o3 belongs to Bob and the product p1; only the customer is included.
        var order = await _dao.FirstOrDefaultAsync(spec);

        Assert.Equal("Bob", order?.Customer?.Name);
        // Product was not included, so it stays null.
        Assert.Null(order?.Product);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task IncludesACollectionThenItsElementsReferences(bool includeSplit, bool specSplit)
    {
        await SeedAsync();
        // Leaving out c3 keeps Ann with two orders and Bob with one.
        var spec = new Specification<Customer> { Criteria = c => c.Id != "c3", AsSplitQuery = specSplit };
        spec.Includes.Add(new IncludeInformation<Customer, List<Order>>(c => c.Orders)
        {
            ThenIncludeInformation = new IncludeInformation<Order, Product?>(o => o.Product), AsSplitQuery = includeSplit
        });

        // Customers are sorted by id so that the indexes below always point to Ann and then Bob.
        var customers = (await _dao.ListAsync(spec)).OrderBy(c => c.Id).ToList();

        Assert.Equal(new[] { "c1", "c2" }, customers.Select(c => c.Id));
        // Ann's orders are for Pen and Book; the names are sorted so that load order does not
        // matter.
        Assert.Equal(new[] { "Book", "Pen" }, customers[0].Orders.Select(o => o.Product!.Name).Order());
        Assert.Equal(new[] { "Pen" }, customers[1].Orders.Select(o => o.Product!.Name));
    }
}
