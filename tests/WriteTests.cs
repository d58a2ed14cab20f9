/*
 * Checks the DAO's writes: adding one entity or a batch, updating by entity, by batch or by
 * specification, and deleting by specification or by ids. It checks the Update timestamps that
 * updates stamp and the records each write hands to AfterUpdate. It also checks that failed writes
 * leave nothing behind for later saves.
 */
using Microsoft.EntityFrameworkCore;
using Privivio.Data.EntityFramework.Tests.Model;
using Privivio.Data.Exceptions;
using Privivio.Data.Models;
using Privivio.Data.Querying;

namespace Privivio.Data.EntityFramework.Tests;

public class WriteTests : DaoTestBase
{
    [Fact]
    public async Task AddsOneAndABatchLeavingTheCallersObjectsUntracked()
    {
        var customer = new Customer { Id = "c1", Name = "Ann" };
        var batch = new List<Customer> { new() { Id = "c2", Name = "Bob" }, new() { Id = "c3", Name = "Cid" } };

        // AddAsync hands back the very instance it was given.
        Assert.Same(customer, await _dao.AddAsync(customer));
        await _dao.AddAsync(batch);

        Assert.Equal(new[] { "Ann", "Bob", "Cid" }, (await _dao.ListAllAsync<Customer>()).Select(c => c.Name).Order());
        // This checks through the context itself that none of the added instances are still
        // tracked.
        Assert.All(batch.Append(customer), c => Assert.Equal(EntityState.Detached, _context.Entry(c).State));
    }

    [Fact]
    public async Task UpdatesOneABatchAndASpecificationSettingTheUtcTime()
    {
        await SeedAsync();
        var before = DateTime.UtcNow;

        await _dao.UpdateAsync(new Customer { Id = "c1", Name = "Anna" });
        await _dao.UpdateAsync(new List<Customer> { new() { Id = "c2", Name = "Bobby" }, new() { Id = "c3", Name = "Cyd" } });
        // The action doubles each of Ann's amounts in place: o1 goes from 5 to 10 and o2 from 20
        // to 40.
        await _dao.UpdateAsync(new Specification<Order> { Criteria = o => o.CustomerId == "c1" }, o => o.Amount *= 2);

        var after = DateTime.UtcNow;
        Assert.Equal(new[] { "Anna", "Bobby", "Cyd" }, (await _dao.ListAllAsync<Customer>()).Select(c => c.Name).Order());
        var orders = (await _dao.ListAllAsync<Order>()).OrderBy(o => o.Id).ToList();
        Assert.Equal(new[] { 10, 40, 7 }, orders.Select(o => o.Amount));
        // Every updated entity's Update must fall between the two UTC readings taken around the
        // writes.
        Assert.All((await _dao.ListAllAsync<Customer>()).Concat<IEntity>(orders.Take(2)),
            e => Assert.InRange(e.Update, before, after));
        // o3 went through no update, so its Update keeps the default value.
        Assert.Equal(default, orders[2].Update);
    }

    [Fact]
    public async Task FailedWritesThrowAndLeaveNothingForALaterSave()
    {
        await SeedAsync();

        await Assert.ThrowsAsync<SpecificationException>(() => _dao.UpdateAsync(new Customer { Id = "missing" }));
        // One missing id fails the whole batch, so c1 keeps the name Ann, as checked below.
        await Assert.ThrowsAsync<SpecificationException>(() => _dao.UpdateAsync(
            new List<Customer> { new() { Id = "c1", Name = "Anna" }, new() { Id = "missing" } }));

        Assert.Equal("Ann", (await _dao.GetByIdAsync<Customer>("c1")).Name);
        // None of the failed updates reached AfterUpdate.
        Assert.Empty(_dao.Reported);
        // Adding an id that already exists fails in the database with DbUpdateException.
        await Assert.ThrowsAsync<DbUpdateException>(() => _dao.AddAsync(new Customer { Id = "c1", Name = "Dup" }));
        // This later update saves only its own change. The failed writes left nothing pending, so
        // Ann is still Ann.
        await _dao.UpdateAsync(new Customer { Id = "c2", Name = "Bobby" });
        Assert.Equal(new[] { "Ann", "Bobby", "Cid" }, (await _dao.ListAllAsync<Customer>()).Select(c => c.Name).Order());
    }

    [Fact]
    public async Task DeletesBySpecificationAndById()
    {
        await SeedAsync();

        // Amounts over 6 remove o2 and o3, leaving only o1.
        await _dao.DeleteAsync(new Specification<Order> { Criteria = o => o.Amount > 6 });
        Assert.Equal(new[] { "o1" }, (await _dao.ListAllAsync<Order>()).Select(o => o.Id));
        await _dao.DeleteByIdAsync<Order>("o1");
        // By now every order is gone; removing c1 and c3 in one call leaves only c2.
        await _dao.DeleteByIdAsync<Customer>(new[] { "c1", "c3" });

        Assert.Empty(await _dao.ListAllAsync<Order>());
        Assert.Equal(new[] { "c2" }, (await _dao.ListAllAsync<Customer>()).Select(c => c.Id));
    }

    [Fact]
    public async Task EachWriteReportsItsChangesToAfterUpdateThenClearsThem()
    {
        await SeedAsync();

        await _dao.AddAsync(new Product { Id = "p3", Name = "Ink" });
        // Increments Ann's two orders, o1 and o2.
        await _dao.UpdateAsync(new Specification<Order> { Criteria = o => o.CustomerId == "c1" }, o => o.Amount++);
        await _dao.DeleteAsync(new Specification<Product> { Criteria = p => p.Id == "p3" });
        await _dao.DeleteByIdAsync<Order>(new[] { "o1", "o3" });

        Assert.Equal(new[] { (typeof(Product), EUpdateType.CREATE, "p3") }, _dao.Reported[0]);
        // An update by specification reports the rows in no fixed order, so the records are sorted
        // by id before comparing.
        Assert.Equal(new[] { (typeof(Order), EUpdateType.UPDATE, "o1"), (typeof(Order), EUpdateType.UPDATE, "o2") },
            _dao.Reported[1].OrderBy(r => r.Item3));
        // A delete by specification reports a single record with a null id instead of one record
        // per row.
        Assert.Equal(new[] { (typeof(Product), EUpdateType.DELETE, (string)null!) }, _dao.Reported[2]);
        // A delete by ids reports one record for each id, in the order the ids were given.
        Assert.Equal(new[] { (typeof(Order), EUpdateType.DELETE, "o1"), (typeof(Order), EUpdateType.DELETE, "o3") },
            _dao.Reported[3]);
        // After the last write, no records are left pending.
        Assert.Empty(_dao.UpdatedDataInfos);
    }
}
