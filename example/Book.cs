/*
 * An example entity: a book with its title and year, tied to one author by AuthorId and the Author
 * navigation.
 */
using Privivio.Data.Models;

namespace Privivio.Data.EntityFramework.Example;

public class Book : IEntity
{
    public string Id { get; set; } = "";

    public DateTime Update { get; set; }

    public string Title { get; set; } = "";

    public int Year { get; set; }

    public string AuthorId { get; set; } = "";

    public Author? Author { get; set; }
}
