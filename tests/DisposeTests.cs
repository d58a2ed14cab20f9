/*
 * Checks that disposing a DAO also disposes the context it was given, whether it is disposed
 * synchronously or asynchronously.
 */
using Microsoft.EntityFrameworkCore;
using Privivio.Data.EntityFramework.Tests.Model;

namespace Privivio.Data.EntityFramework.Tests;

public class DisposeTests
{
    [Fact]
    public async Task DisposeAndDisposeAsyncDisposeTheContext()
    {
        var options = new DbContextOptionsBuilder<TestDbContext>().UseSqlite("DataSource=:memory:").Options;
        var context = new TestDbContext(options);
        // Two contexts are needed because each DAO disposes its own.
        var asyncContext = new TestDbContext(options);

        new TestDao(context).Dispose();
        await new TestDao(asyncContext).DisposeAsync();

        // Counting on a disposed context throws, which proves that disposal reached the context.
        Assert.Throws<ObjectDisposedException>(() => context.Products.Count());
        Assert.Throws<ObjectDisposedException>(() => asyncContext.Products.Count());
    }
}
