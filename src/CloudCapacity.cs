/*
 * Holds the latest cloud quota as an immutable snapshot that is swapped in whole, so readers see
 * Total and Free from the same update.
 */
namespace CylaVel
{
    /// <summary>
    /// One atomically published cloud capacity snapshot.
    /// </summary>
    internal sealed class CloudCapacity
    {
        private sealed record Snapshot(long Total, long Free);
        private Snapshot? _snapshot;

        public bool Ready => System.Threading.Volatile.Read(in _snapshot) is not null;

        public bool Update(long quotaBytes, long usedBytes)
        {
            if (quotaBytes <= 0 || usedBytes < 0)
                throw new ArgumentOutOfRangeException(nameof(quotaBytes), "Invalid cloud quota");
            // Free is clamped at zero, so a quota of 100 with 120 used gives Free 0.
            var replacement = new Snapshot(quotaBytes, Math.Max(0, quotaBytes - usedBytes));
            // Records compare by value, so this returns true on the first call and false when the
            // figures repeat, as in a second Update(100, 30).
            return Interlocked.Exchange(ref _snapshot, replacement) != replacement;
        }

        public (long Total, long Free) Read()
        {
            var value = System.Threading.Volatile.Read(in _snapshot)
                ?? throw new InvalidOperationException("Cloud quota has not been received");
            return (value.Total, value.Free);
        }
    }
}
