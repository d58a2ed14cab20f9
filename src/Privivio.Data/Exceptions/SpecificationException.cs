namespace Privivio.Data.Exceptions;

/// <summary>
/// Thrown when a request names something that the store does not hold.
/// </summary>
public class SpecificationException : Exception
{
    public SpecificationException(string message) : base(message)
    {
    }
}
