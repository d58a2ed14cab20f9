/*
 * The example's Entity Framework context, which exposes authors and books as sets for the
 * data-access object.
 */
using Microsoft.EntityFrameworkCore;

namespace Privivio.Data.EntityFramework.Example;

public class LibraryContext : DbContext, IDaoContext
{
    public LibraryContext(DbContextOptions<LibraryContext> options) : base(options)
    {
    }

    public DbSet<Author> Authors => Set<Author>();

    public DbSet<Book> Books => Set<Book>();
}
