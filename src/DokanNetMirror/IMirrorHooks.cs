/*
 * Pairs each path as seen on the mounted drive with its cache path on local disk. The host uses
 * these pairs to observe opens, changes, closes, creations, deletes and moves, to hide entries,
 * and to report a file length that may differ from the cached one.
 */
using DokanNet;

namespace DokanNetMirror;

/// <summary>
/// Callbacks the mirror makes around file system operations on cached entries; implementers pass
/// the composite members straight through to the basic notifications.
/// </summary>
internal interface IMirrorHooks {
    void PrepareFile(string relativePath, string cachePath, bool preserveExistingContent);
    void FileOpened(string relativePath, string cachePath, bool created, bool writable);
    void FileChanged(string relativePath, string cachePath);
    void FileClosed(string relativePath, string cachePath);
    void DirectoryCreated(string relativePath, string cachePath);
    void EntryDeleted(string relativePath, bool isDirectory);
    void EntryMoved(string oldRelativePath, string newRelativePath, bool isDirectory, bool replace);
    bool IsEntryHidden(string relativePath);
    bool CanAccessDrive { get; }
    void NotifyEntryChanged(string relativePath);
    long VisibleFileLength(string relativePath, long localLength);
    /// <summary>
    /// The caller passes the opener instead of a stream, so the hook controls whether and when the
    /// cache file is actually opened.
    /// </summary>
    Stream OpenDataFile(string relativePath, string cachePath, bool preserveExistingContent,
        bool created, bool writable, Func<FileStream> open);
    FileStream OpenFile(string relativePath, string cachePath, bool preserveExistingContent,
        bool created, bool writable, Func<FileStream> open);
    /// <summary>
    /// Each Perform method receives the real cache operation as a delegate, so the implementer
    /// wraps it and chooses when to run it.
    /// </summary>
    void PerformDirectoryCreate(string relativePath, string cachePath, Action create);
    void DeleteRequested(string relativePath, string cachePath, bool isDirectory);
    /// <summary>
    /// Follows DeleteRequested; deletePending says whether the delete is still set to happen.
    /// </summary>
    void DeleteRequestCompleted(string relativePath, bool deletePending);
    void PerformDelete(string relativePath, bool isDirectory, Action deleteCache);
    void PerformMove(string oldPath, string newPath, bool isDirectory, bool replace, Action move);
}
