using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Privivio.Data.EntityFramework.Tests.Model;

namespace Privivio.Data.EntityFramework.Tests;

/// <summary>
/// Gives each test a DAO over its own SQLite database in memory, which lives as long as the
/// connection that the context owns.
/// </summary>
public abstract class DaoTestBase : IDisposable
{
    protected readonly TestDbContext _context;
    protected readonly TestDao _dao;

    protected DaoTestBase()
    {
        var connection = new SqliteConnection("DataSource=:memory:");
        connection.Open();
        _context = new TestDbContext(new DbContextOptionsBuilder<TestDbContext>()
            .UseSqlite(connection, contextOwnsConnection: true).Options);
        _context.Database.EnsureCreated();
        _dao = new TestDao(_context);
    }

    /// <summary>
    /// Adds two products, three customers and three orders: Ann has orders of 5 pens and 20 books,
    /// Bob one of 7 pens, and Cid none.
    /// </summary>
    protected async Task SeedAsync()
    {
        await _dao.AddAsync(new List<Product> { new() { Id = "p1", Name = "Pen" }, new() { Id = "p2", Name = "Book" } });
        await _dao.AddAsync(new List<Customer>
        {
            new() { Id = "c1", Name = "Ann" }, new() { Id = "c2", Name = "Bob" }, new() { Id = "c3", Name = "Cid" }
        });
        await _dao.AddAsync(new List<Order>
        {
            new() { Id = "o1", CustomerId = "c1", ProductId = "p1", Amount = 5 },
            new() { Id = "o2", CustomerId = "c1", ProductId = "p2", Amount = 20 },
            new() { Id = "o3", CustomerId = "c2", ProductId = "p1", Amount = 7 }
        });
        _dao.Reported.Clear();
    }

    public void Dispose()
    {
        _dao.Dispose();
    }
}
