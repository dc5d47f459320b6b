// Members and small types that net48 lacks and no served package supplies; each keeps the
// behaviour the newer framework gives the code that calls it.
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace CylaVel;

internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    public static ReferenceEqualityComparer Instance { get; } = new();
    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
    public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj!);
}

internal static class MathF
{
    public const float PI = (float)Math.PI;
    public static float Sin(float x) => (float)Math.Sin(x);
    public static float Cos(float x) => (float)Math.Cos(x);
    public static float Round(float x) => (float)Math.Round(x);
}

internal static class CompatExtensions
{
    const string StatusCodeKey = "CylaVel.HttpStatusCode";

    extension(Volatile)
    {
        public static T? Read<T>(in T? location) where T : class => Volatile.Read(ref Unsafe.AsRef(in location));
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode Locked => (HttpStatusCode)423;
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
        public static HttpStatusCode InsufficientStorage => (HttpStatusCode)507;
    }

    /// <summary>
    /// The status a failed response carried; null when there was no response.
    /// </summary>
    extension(HttpRequestException exception)
    {
        public HttpStatusCode? StatusCode => exception.Data[StatusCodeKey] as HttpStatusCode?;

        public HttpRequestException WithStatus(HttpStatusCode? status)
        {
            exception.Data[StatusCodeKey] = status;
            return exception;
        }
    }

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            if (condition) throw new ObjectDisposedException(instance.GetType().FullName);
        }
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(source);
        }
    }

    /// <summary>
    /// The Unicode scalar values of a string; an unpaired surrogate counts as one value, as it
    /// does when .NET enumerates runes.
    /// </summary>
    public static IEnumerable<int> EnumerateRunes(this string value)
    {
        for (var i = 0; i < value.Length; i++)
        {
            if (char.IsHighSurrogate(value[i]) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            { yield return char.ConvertToUtf32(value[i], value[i + 1]); i++; }
            else yield return char.IsSurrogate(value[i]) ? 0xFFFD : value[i];
        }
    }
}

/// <summary>
/// Positional reads on a shared handle. Every reader of the handle goes through here, so the
/// handle's position is moved only under this lock and never seen by another reader.
/// </summary>
internal static class RandomAccess
{
    public static Task<int> ReadAsync(Microsoft.Win32.SafeHandles.SafeFileHandle handle, Memory<byte> buffer, long fileOffset, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (handle)
        {
            using var stream = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle.DangerousGetHandle(), false), FileAccess.Read, 1);
            stream.Seek(fileOffset, SeekOrigin.Begin);
            var array = new byte[buffer.Length];
            var read = stream.Read(array, 0, array.Length);
            array.AsSpan(0, read).CopyTo(buffer.Span);
            return Task.FromResult(read);
        }
    }
}
