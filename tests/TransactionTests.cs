/*
 * Checks transactions. Savepoints followed by a commit keep only the writes that were not rolled
 * back, and a rollback drops everything. Calls made out of order throw NotSupportedException and
 * leave the DAO usable. Reported shows what AfterUpdate saw each time it ran.
 */
using Privivio.Data.EntityFramework.Tests.Model;

namespace Privivio.Data.EntityFramework.Tests;

public class TransactionTests : DaoTestBase
{
    [Fact]
    public async Task CommitKeepsTheWritesAndReportsThemAllAtOnce()
    {
        await _dao.TransactionBegin();
        await _dao.AddAsync(new Product { Id = "p1", Name = "Pen" });
        await _dao.TransactionMakeSavePoint("first");
        await _dao.AddAsync(new Product { Id = "p2", Name = "Book" });
        await _dao.TransactionRollbackToSavePoint("first");
        await _dao.TransactionMakeSavePoint("second");
        await _dao.AddAsync(new Product { Id = "p3", Name = "Ink" });
        await _dao.TransactionRemoveSavePoint("second");
        await _dao.TransactionCommit();

        // p2 was added after savepoint "first" and then rolled back to it, so only p1 and p3
        // remain.
        Assert.Equal(new[] { "p1", "p3" }, (await _dao.ListAllAsync<Product>()).Select(p => p.Id).Order());
        // The records pile up during the transaction, including the one rolled back to a savepoint.
        Assert.Equal(new[] { 1, 2, 3, 3 }, _dao.Reported.Select(r => r.Count));
        // The last report lists all three ids, the rolled-back p2 included.
        Assert.Equal(new[] { "p1", "p2", "p3" }, _dao.Reported[3].Select(r => r.Item3));
        // Once the commit has reported them, the pending records are cleared.
        Assert.Empty(_dao.UpdatedDataInfos);
    }

    [Fact]
    public async Task RollbackDropsTheWritesAndTheirRecords()
    {
        await _dao.TransactionBegin();
        await _dao.AddAsync(new Product { Id = "p1", Name = "Pen" });
        await _dao.TransactionRollback();

        // Both the added row and its pending record are gone after the rollback.
        Assert.Empty(await _dao.ListAllAsync<Product>());
        Assert.Empty(_dao.UpdatedDataInfos);
        // A new transaction can begin once the last one has ended.
        await _dao.TransactionBegin();
        await _dao.TransactionCommit();
    }

    [Fact]
    public async Task MisusedTransactionsThrowAndLeaveTheDaoUsable()
    {
        // With no transaction begun, commit, rollback and each savepoint call throw.
        await Assert.ThrowsAsync<NotSupportedException>(() => _dao.TransactionCommit());
        await Assert.ThrowsAsync<NotSupportedException>(() => _dao.TransactionRollback());
        await Assert.ThrowsAsync<NotSupportedException>(() => _dao.TransactionMakeSavePoint("s"));
        await Assert.ThrowsAsync<NotSupportedException>(() => _dao.TransactionRemoveSavePoint("s"));
        await Assert.ThrowsAsync<NotSupportedException>(() => _dao.TransactionRollbackToSavePoint("s"));
        await _dao.TransactionBegin();
        // A second begin while one is open also throws. The commit that follows shows the first
        // transaction is still open and usable.
        await Assert.ThrowsAsync<NotSupportedException>(() => _dao.TransactionBegin());

        await _dao.TransactionCommit();
    }
}
