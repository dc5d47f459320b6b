/*
 * Turns a sync queue item's kind string and phase into the fixed uppercase label shown on its tray
 * row, falling back to generic wording when no specific pair matches.
 */
namespace CylaVel;

/// <summary>
/// Centralizes the stable wording used by durable tray rows.
/// </summary>
internal static class TrayActivityPresentation {
    /// <summary>
    /// Kind matching is exact and case-sensitive, so "Create" or an unlisted kind falls through to
    /// the phase-only arms; for example ("create", Syncing) gives "UPLOADING" but ("copy", Syncing)
    /// gives "SYNCING".
    /// </summary>
    public static string ActionLabel(SyncQueueSnapshot item) {
        // Arms are tried top to bottom, so the kind-specific pairs must stay above the wildcard
        // rows. Any phase other than Queued, Syncing or Done reaches the final discard and reads
        // "RETRYING". This includes Failed for kinds without their own Failed arm, such as
        // "preserved" or "receive-create".
        return (item.Kind, item.Phase) switch {
            ("preserved", SyncQueuePhase.Done) => "NEWER DATA KEPT",
            ("conflict", SyncQueuePhase.Done) => "CONFLICT COPY SAVED",
            ("delete", SyncQueuePhase.Queued) => "DELETE QUEUED",
            ("delete", SyncQueuePhase.Syncing) => "DELETING",
            ("delete", SyncQueuePhase.Done) => "DELETED",
            ("delete", SyncQueuePhase.Failed) => "DELETE FAILED",
            ("create", SyncQueuePhase.Queued) => "UPLOAD QUEUED",
            ("create", SyncQueuePhase.Syncing) => "UPLOADING",
            ("create", SyncQueuePhase.Done) => "UPLOADED",
            ("create", SyncQueuePhase.Failed) => "UPLOAD FAILED",
            ("update", SyncQueuePhase.Queued) => "UPDATE QUEUED",
            ("update", SyncQueuePhase.Syncing) => "UPDATING",
            ("update", SyncQueuePhase.Done) => "UPDATED",
            ("update", SyncQueuePhase.Failed) => "UPDATE FAILED",
            ("move", SyncQueuePhase.Queued) => "RENAME QUEUED",
            ("move", SyncQueuePhase.Syncing) => "RENAMING",
            ("move", SyncQueuePhase.Done) => "RENAMED",
            ("move", SyncQueuePhase.Failed) => "RENAME FAILED",
            ("mkdir", SyncQueuePhase.Queued) => "FOLDER QUEUED",
            ("mkdir", SyncQueuePhase.Syncing) => "CREATING FOLDER",
            ("mkdir", SyncQueuePhase.Done) => "FOLDER CREATED",
            ("mkdir", SyncQueuePhase.Failed) => "FOLDER FAILED",
            ("download", SyncQueuePhase.Queued) => "DOWNLOAD QUEUED",
            ("download", SyncQueuePhase.Syncing) => "DOWNLOADING",
            ("download", SyncQueuePhase.Done) => "DOWNLOADED",
            ("download", SyncQueuePhase.Failed) => "DOWNLOAD FAILED",
            ("receive-create", SyncQueuePhase.Done) => "NEW FILE AVAILABLE",
            ("receive-update", SyncQueuePhase.Done) => "NEW VERSION AVAILABLE",
            ("receive-folder", SyncQueuePhase.Done) => "NEW FOLDER AVAILABLE",
            ("receive-delete", SyncQueuePhase.Done) => "REMOVED FROM DRIVE",
            ("receive-delete", SyncQueuePhase.Failed) => "REMOVE UPDATE FAILED",
            ("receive", SyncQueuePhase.Failed) => "UPDATE NOT APPLIED",
            (_, SyncQueuePhase.Queued) => "SYNC QUEUED",
            (_, SyncQueuePhase.Syncing) => "SYNCING",
            (_, SyncQueuePhase.Done) => "SYNCED",
            _ => "RETRYING"
        };
    }
}
