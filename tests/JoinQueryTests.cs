/*
 * Checks the DAO's join evaluation on the seeded data. One test joins a single level. The other
 * adds a child level that joins the first level's rows with products on product id.
 */
using Privivio.Data.EntityFramework.Tests.Model;
using Privivio.Data.Querying;

namespace Privivio.Data.EntityFramework.Tests;

public class JoinQueryTests : DaoTestBase
{
    [Fact]
    public async Task JoinsOneLevel()
    {
        await SeedAsync();
        var join = new JoinQuery<Customer, Order, string, JoinRow, JoinRow>
        {
            Criteria1 = c => c.Id != "c2",
            Criteria2 = o => o.ProductId == "p1" || o.Amount > 10,
            KeySelector1 = c => c.Id,
            KeySelector2 = o => o.CustomerId,
            Mapper = (c, o) => new JoinRow { CustomerName = c.Name, Amount = o.Amount, ProductId = o.ProductId },
            CriteriaResult = r => r.Amount < 10
        };

        var rows = await _dao.EvaluateJoinQuery(join);

        // Criteria1 drops Bob, which leaves Ann and Cid. Criteria2 keeps o1 (p1), o2 (20) and o3.
        // Joining on customer id pairs Ann with o1 and o2, and Cid has no orders. CriteriaResult
        // then keeps only the row with amount 5.
        Assert.Equal(new[] { ("Ann", 5) }, rows.Select(r => (r.CustomerName, r.Amount)));
    }

    [Fact]
    public async Task JoinsTheRowsOfALevelInItsChild()
    {
        await SeedAsync();
        var join = new JoinQuery<Customer, Order, string, JoinRow, JoinRow>
        {
            Criteria1 = c => true,
            Criteria2 = o => o.Amount > 6,
            KeySelector1 = c => c.Id,
            KeySelector2 = o => o.CustomerId,
            Mapper = (c, o) => new JoinRow { CustomerName = c.Name, Amount = o.Amount, ProductId = o.ProductId },
            CriteriaResult = r => true,
            Child = new JoinQuery<JoinRow, Product, string, JoinRow, JoinRow>
            {
                Criteria1 = r => r.CustomerName != "Cid",
                Criteria2 = p => true,
                KeySelector1 = r => r.ProductId,
                KeySelector2 = p => p.Id,
                Mapper = (r, p) => new JoinRow { CustomerName = r.CustomerName, Amount = r.Amount, ProductName = p.Name },
                CriteriaResult = r => true
            }
        };

        // Only the child level's rows come back, each mapped to a customer and product name.
        var rows = await _dao.EvaluateJoinQuery(join);

        // Level one keeps o2 (20, p2) for Ann and o3 (7, p1) for Bob. The child joins p2 to Book
        // and p1 to Pen. Cid has no orders, so the child's filter drops nothing.
        Assert.Equal(new[] { ("Ann", "Book"), ("Bob", "Pen") },
            rows.Select(r => (r.CustomerName, r.ProductName)).Order());
    }
}
