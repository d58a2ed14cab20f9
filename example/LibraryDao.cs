namespace Privivio.Data.EntityFramework.Example;

public class LibraryDao : AbstractEntityFrameworkDao<LibraryContext>
{
    public LibraryDao(LibraryContext dbContext) : base(dbContext)
    {
    }

    /// <summary>
    /// Prints the changes of each write, read before base clears them.
    /// </summary>
    protected override Task AfterUpdate(CancellationToken cancellationToken = default)
    {
        foreach (var (type, kind, id) in UpdatedDataInfos.Reverse())
        {
            Console.WriteLine($"  changed: {type.Name} {kind} {id}");
        }

        return base.AfterUpdate(cancellationToken);
    }
}
