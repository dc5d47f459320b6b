// Members and small types that net48 lacks and no served package supplies; each keeps the
// behaviour the newer framework gives the code that calls it.
using System.Diagnostics;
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
        public static int Read(in int location) => Volatile.Read(ref Unsafe.AsRef(in location));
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

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    extension(ArgumentNullException)
    {
        public static void ThrowIfNull(object? argument, string? paramName = null)
        {
            if (argument is null) throw new ArgumentNullException(paramName);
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

/// <summary>
/// A binary min-heap with the members of .NET's PriorityQueue that the program uses.
/// </summary>
internal sealed class PriorityQueue<TElement, TPriority>(IComparer<TPriority>? comparer = null)
{
    private readonly List<(TElement Element, TPriority Priority)> _heap = [];
    private readonly IComparer<TPriority> _comparer = comparer ?? Comparer<TPriority>.Default;

    public PriorityQueue() : this(null) { }

    public int Count => _heap.Count;

    public IReadOnlyCollection<(TElement Element, TPriority Priority)> UnorderedItems => _heap.ToArray();

    public void Enqueue(TElement element, TPriority priority)
    {
        _heap.Add((element, priority));
        for (var i = _heap.Count - 1; i > 0;)
        {
            var parent = (i - 1) / 2;
            if (_comparer.Compare(_heap[i].Priority, _heap[parent].Priority) >= 0) break;
            (_heap[i], _heap[parent]) = (_heap[parent], _heap[i]);
            i = parent;
        }
    }

    public bool TryPeek(out TElement element, out TPriority priority)
    {
        if (_heap.Count == 0) { element = default!; priority = default!; return false; }
        (element, priority) = _heap[0];
        return true;
    }

    public bool TryDequeue(out TElement element, out TPriority priority)
    {
        if (!TryPeek(out element, out priority)) return false;
        var last = _heap[^1];
        _heap.RemoveAt(_heap.Count - 1);
        if (_heap.Count > 0) { _heap[0] = last; SiftDown(0); }
        return true;
    }

    public TElement Dequeue() => TryDequeue(out var element, out _) ? element : throw new InvalidOperationException("Queue empty.");

    /// <summary>
    /// Adds the element and removes the smallest one, which is the new element itself when it is
    /// not larger than the head.
    /// </summary>
    public TElement EnqueueDequeue(TElement element, TPriority priority)
    {
        if (_heap.Count == 0 || _comparer.Compare(priority, _heap[0].Priority) <= 0) return element;
        var head = _heap[0].Element;
        _heap[0] = (element, priority);
        SiftDown(0);
        return head;
    }

    private void SiftDown(int i)
    {
        while (true)
        {
            var smallest = i;
            foreach (var child in new[] { 2 * i + 1, 2 * i + 2 })
                if (child < _heap.Count && _comparer.Compare(_heap[child].Priority, _heap[smallest].Priority) < 0) smallest = child;
            if (smallest == i) return;
            (_heap[i], _heap[smallest]) = (_heap[smallest], _heap[i]);
            i = smallest;
        }
    }
}
