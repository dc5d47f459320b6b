namespace CylaVel;

/// <summary>
/// One row of activity as the tray and the drive browser show it.
/// </summary>
sealed class SyncQueueSnapshot
{
    public string RelativePath { get; set; } = "";
    public string Kind { get; set; } = "";
    public SyncQueuePhase Phase { get; set; }
    public long BytesTransferred { get; set; }
    public long TotalBytes { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? ExpireAtUtc { get; set; }

    /// <summary>
    /// 0 to 100; 0 while the total is unknown.
    /// </summary>
    public int ProgressPercent => TotalBytes <= 0 ? 0 : (int)Math.Min(100, BytesTransferred * 100 / TotalBytes);
}
