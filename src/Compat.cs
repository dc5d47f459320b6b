// Members and small types that net48 lacks and no served package supplies; each keeps the
// behaviour the newer framework gives the code that calls it.
using System.Net;
using System.Runtime.CompilerServices;

namespace CylaVel;

internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    public static ReferenceEqualityComparer Instance { get; } = new();
    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
    public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj!);
}

internal static class CompatExtensions
{
    extension(Volatile)
    {
        public static T? Read<T>(in T? location) where T : class => Volatile.Read(ref Unsafe.AsRef(in location));
    }
}
