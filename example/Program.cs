/*
 * Runs the example end to end against a SQLite file. It rebuilds the schema, adds an author and
 * three books, and lists some books with their author through a specification and an include. It
 * then replaces one book and reads it back, deletes another, and lists the titles left. LibraryDao
 * prints the changes of each write as they happen.
 */
using Microsoft.EntityFrameworkCore;
using Privivio.Data.EntityFramework.Example;
using Privivio.Data.Querying;

// The database is a file in the temporary folder, made anew at each run.
var path = Path.Combine(Path.GetTempPath(), "privivio-data-example.db");
var options = new DbContextOptionsBuilder<LibraryContext>().UseSqlite($"Data Source={path}").Options;
await using var dao = new LibraryDao(new LibraryContext(options));
// Dropping first means rows left by an earlier run cannot clash with the fixed ids added below.
dao.Context.Database.EnsureDeleted();
dao.Context.Database.EnsureCreated();

Console.WriteLine("Add an author and three books:");
await dao.AddAsync(new Author { Id = "a1", Name = "Ada" });
await dao.AddAsync(new List<Book>
{
    new() { Id = "b1", AuthorId = "a1", Title = "First Notes", Year = 1843 },
    new() { Id = "b2", AuthorId = "a1", Title = "Second Notes", Year = 1844 },
    new() { Id = "b3", AuthorId = "a1", Title = "Late Letters", Year = 1850 }
});

Console.WriteLine("List the books before 1845, with their author:");
// b1 and b2 match, b3 does not.
var spec = new Specification<Book> { Criteria = b => b.Year < 1845 };
// Without this include the Author navigation stays unloaded, so the name printed below would be
// empty.
spec.Includes.Add(new IncludeInformation<Book, Author?>(b => b.Author));
foreach (var book in await dao.ListAsync(spec))
{
    Console.WriteLine($"  {book.Id}: {book.Title} ({book.Year}) by {book.Author?.Name}");
}

Console.WriteLine("Update b2:");
// AuthorId is given again because the whole book is passed in. Update is left unset, and the
// read-back shows the time the DAO stamped.
await dao.UpdateAsync(new Book { Id = "b2", AuthorId = "a1", Title = "Second Notes, Revised", Year = 1845 });
var updated = await dao.GetByIdAsync<Book>("b2");
Console.WriteLine($"  {updated.Id}: {updated.Title} ({updated.Year}), updated at {updated.Update:u}");

Console.WriteLine("Delete b3:");
await dao.DeleteByIdAsync<Book>("b3");
foreach (var title in await dao.SelectAllAsync<Book, string>(b => b.Title))
{
    Console.WriteLine($"  left: {title}");
}
