/*
 * The tests' context, which exposes customers, orders and products. DaoTestBase builds it over an
 * in-memory SQLite connection.
 */
using Microsoft.EntityFrameworkCore;

namespace Privivio.Data.EntityFramework.Tests.Model;

public class TestDbContext : DbContext, IDaoContext
{
    public TestDbContext(DbContextOptions<TestDbContext> options) : base(options)
    {
    }

    public DbSet<Customer> Customers => Set<Customer>();

    public DbSet<Order> Orders => Set<Order>();

    public DbSet<Product> Products => Set<Product>();
}
