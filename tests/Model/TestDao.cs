namespace Privivio.Data.EntityFramework.Tests.Model;

public class TestDao : AbstractEntityFrameworkDao<TestDbContext>
{
    public TestDao(TestDbContext dbContext) : base(dbContext)
    {
    }

    /// <summary>
    /// What each AfterUpdate call found in UpdatedDataInfos, oldest record first.
    /// </summary>
    public List<List<(Type, EUpdateType, string)>> Reported { get; } = new();

    protected override Task AfterUpdate(CancellationToken cancellationToken = default)
    {
        Reported.Add(UpdatedDataInfos.Reverse().ToList());
        return base.AfterUpdate(cancellationToken);
    }
}
