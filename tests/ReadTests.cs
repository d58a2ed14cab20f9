/*
 * Checks the DAO's reads on the seeded data: lookups by id, queries by specification, projections,
 * streaming, minimum and maximum, and grouping. The streaming case also checks that a call started
 * during an open enumeration finishes only after the enumeration ends. It also checks that the DAO
 * still answers afterwards.
 */
using Privivio.Data.EntityFramework.Tests.Model;
using Privivio.Data.Querying;

namespace Privivio.Data.EntityFramework.Tests;

public class ReadTests : DaoTestBase
{
    [Fact]
    public async Task ReadsById()
    {
        await SeedAsync();

        Assert.Equal("Bob", (await _dao.GetByIdAsync<Customer>("c2")).Name);
        Assert.Equal("Bob", await _dao.SelectByIdAsync<Customer, string>("c2", c => c.Name));
        // A missing id gives null instead of throwing, both for the whole entity and for a
        // projection of it.
        Assert.Null(await _dao.GetByIdAsync<Customer>("missing"));
        Assert.Null(await _dao.SelectByIdAsync<Customer, string>("missing", c => c.Name));
    }

    [Fact]
    public async Task QueriesBySpecification()
    {
        await SeedAsync();
        var bigOrders = new Specification<Order> { Criteria = o => o.Amount > 6 };
        var none = new Specification<Order> { Criteria = o => o.Amount > 100 };

        // The amounts are 5, 20 and 7, so the filter of over 6 matches o2 and o3; sorting makes
        // the order of the results irrelevant.
        Assert.Equal(new[] { "o2", "o3" }, (await _dao.ListAsync(bigOrders)).Select(o => o.Id).Order());
        // Only o2 has an amount over 10, so the first match can only be o2.
        Assert.Equal("o2", (await _dao.FirstOrDefaultAsync(new Specification<Order> { Criteria = o => o.Amount > 10 }))?.Id);
        Assert.Null(await _dao.FirstOrDefaultAsync(none));
        Assert.True(await _dao.AnyAsync(bigOrders));
        Assert.False(await _dao.AnyAsync(none));
        Assert.Equal(2, await _dao.CountAsync(bigOrders));
        // An empty specification has no criteria, so it counts all three orders.
        Assert.Equal(3, await _dao.CountAsync(new Specification<Order>()));
        Assert.Equal(3, (await _dao.ListAllAsync<Order>()).Count);
    }

    [Fact]
    public async Task Projects()
    {
        await SeedAsync();
        var annOrders = new Specification<Order> { Criteria = o => o.CustomerId == "c1" };

        // Ann's orders carry 5 and 20.
        Assert.Equal(new[] { 5, 20 }, (await _dao.SelectAsync(annOrders, o => o.Amount)).Order());
        Assert.Equal(new[] { "Ann", "Bob", "Cid" }, (await _dao.SelectAllAsync<Customer, string>(c => c.Name)).Order());
        Assert.Equal(7, await _dao.SelectFirstOrDefaultAsync(new Specification<Order> { Criteria = o => o.Id == "o3" }, o => o.Amount));
        var streamed = new List<int>();
        Task<int>? sum = null;
        await foreach (var amount in _dao.SelectAsAsyncEnumerable(annOrders, o => o.Amount))
        {
            // Only the first streamed element starts the summing call, so it starts once.
            if (sum is null)
            {
                // The enumeration holds the lock, so SelectMethod waits until it ends.
                sum = Task.Run(() => _dao.SelectMethod<Order, int, int>(annOrders, o => o.Amount, amounts => amounts.Sum()));
                // The 500 ms delay wins the race, so the sum has not finished while the
                // enumeration is still open.
                Assert.NotSame(sum, await Task.WhenAny(sum, Task.Delay(500)));
            }

            streamed.Add(amount);
        }

        Assert.Equal(new[] { 5, 20 }, streamed.Order());
        // Ann's amounts, 5 and 20, sum to 25 once the enumeration has ended.
        Assert.Equal(25, await sum!);
        // The enumeration has released the lock, so the DAO still answers.
        Assert.Equal(3, await _dao.CountAsync(new Specification<Order>()));
    }

    [Fact]
    public async Task Aggregates()
    {
        await SeedAsync();
        var all = new Specification<Order>();

        // Over all three amounts, 5, 20 and 7, the minimum is 5 and the maximum is 20.
        Assert.Equal(5, await _dao.MinAsync(all, o => o.Amount));
        Assert.Equal(20, await _dao.MaxAsync(all, o => o.Amount));
        var totals = await _dao.SelectGroupBy(new Specification<Order> { Criteria = o => o.Amount < 10 },
            o => o.CustomerId, g => new { CustomerId = g.Key, Total = g.Sum(o => o.Amount) });
        // Orders under 10 are o1 (c1, 5) and o3 (c2, 7); o2, at 20, is filtered out before
        // grouping.
        Assert.Equal(new[] { ("c1", 5), ("c2", 7) }, totals.Select(t => (t.CustomerId, t.Total)).Order());
    }
}
