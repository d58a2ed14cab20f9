using System.Reflection;

namespace Privivio.Data;

/// <summary>
/// Copies the values of one object onto another of the same type.
/// </summary>
public static class EntityMapper<T>
{
    private static readonly PropertyInfo[] _properties = typeof(T)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite)
        .ToArray();

    /// <summary>
    /// Copies every public instance property that can be read and written from source onto
    /// destination. References are copied as they are, not cloned.
    /// </summary>
    public static void Map(T source, T destination)
    {
        foreach (var property in _properties)
        {
            property.SetValue(destination, property.GetValue(source));
        }
    }
}
