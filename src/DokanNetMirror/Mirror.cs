/*
 * Serves a Dokan drive by mapping each drive path onto a file or folder under a cache root, with
 * every open, change, delete and move passed to an IMirrorHooks engine. CreateFile first passes
 * the transition gate, then Open decides whether the path gets a folder handle, a stream-less
 * attribute handle or a data stream from the hooks, and stores a Handle as the Dokan context.
 * Reads, writes, resizes, Cleanup, CloseFile and MoveFile share that Handle: its Changed flag
 * decides whether FileChanged is reported, and its Closed flag stops the stream from being closed
 * twice. DeleteFile and DeleteDirectory only record a request, and the entry is removed later in
 * Cleanup once Dokan marks the delete pending. PlainMirrorHooks runs each action directly and
 * hides nothing.
 */
using System.Security.AccessControl;
using DokanNet;
using FileAccess = DokanNet.FileAccess;

namespace DokanNetMirror;

/// <summary>
/// The drive as Dokan calls it, mirrored onto the engine's cache folder. Every change goes
/// through the engine's hooks in the order they state: prepare, open and notify for a handle,
/// every open paired with a close, deletes and moves through PerformDelete and PerformMove, and
/// the engine decides which entries are hidden and how long a file looks. Opens pass the mount's
/// transition gate, so no open starts while the mount is frozen.
/// </summary>
internal sealed class Mirror(string root, IMirrorHooks hooks, CylaVel.MountTransitionGate transition,
    Func<(long Total, long Free)> capacity, string volumeLabel) : IDokanOperations
{
    /// <summary>
    /// An open that asks for none of these rights on an existing file in FileMode.Open gets a
    /// Handle with no stream, so its file content is never opened.
    /// </summary>
    private const FileAccess DataAccess = FileAccess.ReadData | FileAccess.WriteData | FileAccess.AppendData | FileAccess.Execute
        | FileAccess.GenericExecute | FileAccess.GenericWrite | FileAccess.GenericRead;
    /// <summary>
    /// Any of these rights makes Open treat the stream as writable and open it ReadWrite; Delete is
    /// included, so an open that may delete the file also counts as writable.
    /// </summary>
    private const FileAccess DataWriteAccess = FileAccess.WriteData | FileAccess.AppendData | FileAccess.Delete | FileAccess.GenericWrite;
    /// <summary>
    /// The root is made absolute and loses a trailing separator, for example "C:\cache\" becomes
    /// "C:\cache", so Full and the GetRelativePath call in DeleteDirectory work from one form.
    /// </summary>
    private readonly string _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

    /// <summary>
    /// One open of a file or folder: its stream (none for folders and attribute-only opens).
    /// </summary>
    private sealed class Handle(string relative, Stream? stream)
    {
        /// <summary>
        /// The drive path in slash form, as the hooks know it; MoveFile reports FileClosed under
        /// this name, which is the name at open time.
        /// </summary>
        public readonly string Relative = relative;
        /// <summary>
        /// Null for folder handles and attribute-only handles; the read, write and resize
        /// operations refuse such handles.
        /// </summary>
        public readonly Stream? Stream = stream;
        /// <summary>
        /// Set when the open created or truncated the file, or when it was later written or
        /// resized; Cleanup reports FileChanged only when this is set.
        /// </summary>
        public bool Changed;
        /// <summary>
        /// Set by whichever of Cleanup, CloseFile or MoveFile disposes the stream first, so the
        /// stream is disposed and FileClosed is reported once per handle.
        /// </summary>
        public bool Closed;
    }

    /// <summary>
    /// Dokan names use backslashes with a leading one: "\Docs\a.txt" becomes "Docs/a.txt", and "\"
    /// becomes "", which stands for the drive root.
    /// </summary>
    private static string Relative(string fileName) => fileName.Replace('\\', '/').Trim('/');
    /// <summary>
    /// An empty relative path maps to the root folder itself; any other path is rebuilt with the
    /// platform separator under the root.
    /// </summary>
    private string Full(string fileName) => Relative(fileName) is var relative && relative.Length == 0
        ? _root : Path.Combine(_root, relative.Replace('/', Path.DirectorySeparatorChar));

    public NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
    {
        // While the mount is frozen, the open is refused with NotReady before the cache is
        // touched.
        if (!transition.TryEnterOpen()) return DokanResult.NotReady;
        var status = Open(fileName, access, share, mode, options, info);
        // Only Success and ObjectNameCollision hand the new context to the gate; CloseFile later
        // releases that context through transition.Close.
        transition.EndOpen(status is NtStatus.Success or NtStatus.ObjectNameCollision ? info.Context : null);
        return status;
    }

    private NtStatus Open(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options, IDokanFileInfo info)
    {
        var relative = Relative(fileName);
        var path = Full(fileName);
        // A hidden entry looks absent even before drive access is checked; the root ("") is
        // exempt, so it is never hidden.
        if (relative.Length != 0 && hooks.IsEntryHidden(relative)) return DokanResult.FileNotFound;
        if (!hooks.CanAccessDrive) return DokanResult.AccessDenied;
        try
        {
            var isDirectory = Directory.Exists(path);
            var isFile = File.Exists(path);
            // The folder path is taken when Dokan asks for a folder, or when an existing folder is
            // opened with Open or OpenOrCreate (&& binds before ||).
            if (info.IsDirectory || isDirectory && mode is FileMode.Open or FileMode.OpenOrCreate)
            {
                if (mode == FileMode.CreateNew)
                {
                    if (isDirectory || isFile) return DokanResult.FileExists;
                    // The engine runs the creation lambda, so it can record the new folder around
                    // the actual Directory.CreateDirectory.
                    hooks.PerformDirectoryCreate(relative, path, () => Directory.CreateDirectory(path));
                }
                else if (!isDirectory) return isFile ? DokanResult.NotADirectory : DokanResult.PathNotFound;
                // Marking the context as a folder makes Cleanup delete with Directory.Delete if a
                // delete is pending.
                info.IsDirectory = true;
                info.Context = new Handle(relative, null);
                return DokanResult.Success;
            }
            // An existing folder reached with a file-creating mode (Create, CreateNew, Truncate,
            // Append) is refused.
            if (isDirectory) return DokanResult.AccessDenied;
            var exists = isFile;
            switch (mode)
            {
                // For example, Open or Truncate on a missing file fails here, while Create,
                // OpenOrCreate and Append on a missing file go on to create it.
                case FileMode.Open or FileMode.Truncate when !exists: return DokanResult.FileNotFound;
                case FileMode.CreateNew when exists: return DokanResult.FileExists;
            }
            // Missing parent folders are not created; the open fails with PathNotFound.
            if (!Directory.Exists(Path.GetDirectoryName(path))) return DokanResult.PathNotFound;
            // Opens for attributes only get no data handle, so they never hydrate a cloud file.
            if (exists && mode is FileMode.Open && (access & DataAccess) == 0)
            {
                info.Context = new Handle(relative, null);
                return DokanResult.Success;
            }
            // Modes other than Open and OpenOrCreate always write, so Create with only ReadData
            // access still opens the stream ReadWrite.
            var writable = (access & DataWriteAccess) != 0 || mode is not (FileMode.Open or FileMode.OpenOrCreate);
            var created = !exists;
            // The pattern reads as exists && (mode is Open, OpenOrCreate or Append); Create and
            // Truncate discard content, so the engine is told not to keep it.
            var preserve = exists && mode is FileMode.Open or FileMode.OpenOrCreate or FileMode.Append;
            // FileMode.Append cannot be combined with read access in a FileStream, so it is opened
            // as OpenOrCreate; WriteFile appends when Dokan asks for end-of-file writes.
            // FileShare.Delete is added to whatever sharing the caller allowed.
            var stream = hooks.OpenDataFile(relative, path, preserve, created, writable,
                () => new FileStream(path, mode == FileMode.Append ? FileMode.OpenOrCreate : mode,
                    writable ? System.IO.FileAccess.ReadWrite : System.IO.FileAccess.Read, share | FileShare.Delete, 4096, options));
            // A new or truncated file counts as changed even if it is never written.
            info.Context = new Handle(relative, stream) { Changed = created || mode is FileMode.Create or FileMode.Truncate };
            // An existing file opened with OpenOrCreate or Create reports AlreadyExists rather
            // than Success.
            return exists && mode is FileMode.OpenOrCreate or FileMode.Create ? DokanResult.AlreadyExists : DokanResult.Success;
        }
        catch (FileNotFoundException) { return DokanResult.FileNotFound; }
        catch (DirectoryNotFoundException) { return DokanResult.PathNotFound; }
        catch (UnauthorizedAccessException) { return DokanResult.AccessDenied; }
        catch (IOException exception) when ((exception.HResult & 0xFFFF) == 32) { return DokanResult.SharingViolation; }
        catch (IOException) { return DokanResult.AccessDenied; }
    }

    /// <summary>
    /// The last close of a handle: a delete requested on it happens now, through the engine.
    /// </summary>
    public void Cleanup(string fileName, IDokanFileInfo info)
    {
        var handle = info.Context as Handle;
        var relative = Relative(fileName);
        // Only a handle that has a stream and is not yet closed gets closed here; CloseFile and
        // MoveFile then skip it.
        if (handle is { Stream: { } stream, Closed: false })
        {
            handle.Closed = true;
            stream.Dispose();
            // FileChanged is reported before FileClosed, and only for a changed handle.
            if (handle.Changed) hooks.FileChanged(relative, Full(fileName));
            hooks.FileClosed(relative, Full(fileName));
        }
        // Nothing is deleted unless Dokan has marked a delete pending on this handle after
        // DeleteFile or DeleteDirectory succeeded.
        if (!info.DeletePending) return;
        var path = Full(fileName);
        try
        {
            // The engine runs the delete lambda; folders are deleted non-recursively.
            // DeleteRequestCompleted runs in the finally block even when the delete throws.
            hooks.PerformDelete(relative, info.IsDirectory, () =>
            {
                if (info.IsDirectory) Directory.Delete(path, false); else File.Delete(path);
            });
        }
        finally { hooks.DeleteRequestCompleted(relative, false); }
    }

    public void CloseFile(string fileName, IDokanFileInfo info)
    {
        if (info.Context is Handle handle)
        {
            // A stream that Cleanup did not close is closed here, and FileClosed is reported
            // without FileChanged.
            if (handle is { Stream: { } stream, Closed: false })
            {
                handle.Closed = true;
                stream.Dispose();
                hooks.FileClosed(handle.Relative, Full(fileName));
            }
            // Each Handle context is released from the transition gate, pairing with EndOpen in
            // CreateFile.
            transition.Close(handle);
        }
        info.Context = null;
    }

    public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
    {
        bytesRead = 0;
        // Folder and attribute-only handles have no stream, so reads on them fail with
        // InvalidHandle.
        if (info.Context is not Handle { Stream: { } stream }) return DokanResult.InvalidHandle;
        try
        {
            // Seek and read run under the stream's lock, so concurrent calls on one handle cannot
            // move its position between them.
            lock (stream)
            {
                // Reads repeat until the buffer is full or the file ends; with a 4096-byte buffer
                // and 1000 bytes left, bytesRead is 1000 and the status is still Success.
                stream.Position = offset;
                int read;
                while (bytesRead < buffer.Length && (read = stream.Read(buffer, bytesRead, buffer.Length - bytesRead)) > 0) bytesRead += read;
            }
            return DokanResult.Success;
        }
        catch (IOException) { return DokanResult.AccessDenied; }
    }

    public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
    {
        bytesWritten = 0;
        // A handle opened read-only, or one without a stream, cannot be written.
        if (info.Context is not Handle { Stream: { CanWrite: true } stream } handle) return DokanResult.AccessDenied;
        lock (stream)
        {
            // An end-of-file write ignores the offset and appends at the stream's current length.
            stream.Position = info.WriteToEndOfFile ? stream.Length : offset;
            stream.Write(buffer, 0, buffer.Length);
        }
        bytesWritten = buffer.Length;
        // The write is reported to the engine through FileChanged when the handle is cleaned up.
        handle.Changed = true;
        return DokanResult.Success;
    }

    public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
    {
        // Handles without a stream have nothing to flush and still succeed.
        if (info.Context is Handle { Stream: { } stream }) lock (stream) stream.Flush();
        return DokanResult.Success;
    }

    /// <summary>
    /// The SparseFile bit is never shown, and a file's length comes from the engine rather than the
    /// cache file; folders report 0.
    /// </summary>
    private FileInformation Describe(FileSystemInfo entry, string relative) => new()
    {
        FileName = entry.Name,
        Attributes = entry.Attributes & ~FileAttributes.SparseFile,
        CreationTime = entry.CreationTime,
        LastAccessTime = entry.LastAccessTime,
        LastWriteTime = entry.LastWriteTime,
        Length = entry is FileInfo file ? hooks.VisibleFileLength(relative, file.Length) : 0
    };

    public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
    {
        var path = Full(fileName);
        // A path that is neither a folder nor a file yields a FileInfo whose Exists is false,
        // giving FileNotFound; hidden entries are not checked here.
        FileSystemInfo entry = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        fileInfo = default;
        if (!entry.Exists) return DokanResult.FileNotFound;
        fileInfo = Describe(entry, Relative(fileName));
        return DokanResult.Success;
    }

    /// <summary>
    /// Listing without a pattern is the same as listing with "*".
    /// </summary>
    public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info) =>
        FindFilesWithPattern(fileName, "*", out files, info);

    /// <summary>
    /// The folder's entries as the engine shows them: entries it hides (deleted, not yet sent)
    /// are left out and files have their visible length.
    /// </summary>
    public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
    {
        var relative = Relative(fileName);
        var folder = new DirectoryInfo(Full(fileName));
        files = [];
        if (!folder.Exists) return DokanResult.PathNotFound;
        foreach (var entry in folder.EnumerateFileSystemInfos())
        {
            // A child of the root is just its name; otherwise the name is joined with "/", for
            // example "Docs" and "a.txt" give "Docs/a.txt".
            var child = relative.Length == 0 ? entry.Name : relative + "/" + entry.Name;
            // Entries whose names start with this prefix in any case are never listed; the pattern
            // is matched ignoring case.
            if (entry.Name.StartsWith(".veltemex", StringComparison.OrdinalIgnoreCase) || hooks.IsEntryHidden(child)
                || !DokanHelper.DokanIsNameInExpression(searchPattern, entry.Name, true))
                continue;
            files.Add(Describe(entry, child));
        }
        return DokanResult.Success;
    }

    public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
    {
        // Zero attributes leave the file unchanged.
        if (attributes == 0) return DokanResult.Success;
        File.SetAttributes(Full(fileName), attributes & ~FileAttributes.SparseFile);
        return DokanResult.Success;
    }

    public NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info)
    {
        var path = Full(fileName);
        // On Windows, a handle with an open FileStream sets its times through the native handle,
        // and a missing time is passed as 0.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT && info.Context is Handle { Stream: FileStream stream })
        {
            var created = creationTime?.ToFileTime() ?? 0;
            var accessed = lastAccessTime?.ToFileTime() ?? 0;
            var written = lastWriteTime?.ToFileTime() ?? 0;
            return NativeMethods.SetFileTime(stream.SafeFileHandle, ref created, ref accessed, ref written) ? DokanResult.Success : DokanResult.AccessDenied;
        }
        // Otherwise each time given is set by path, and a missing one is left as it is.
        if (creationTime is { } c) File.SetCreationTime(path, c);
        if (lastAccessTime is { } a) File.SetLastAccessTime(path, a);
        if (lastWriteTime is { } w) File.SetLastWriteTime(path, w);
        return DokanResult.Success;
    }

    public NtStatus DeleteFile(string fileName, IDokanFileInfo info)
    {
        var path = Full(fileName);
        // A folder path is refused here, since folders go through DeleteDirectory.
        if (Directory.Exists(path)) return DokanResult.AccessDenied;
        if (!File.Exists(path)) return DokanResult.FileNotFound;
        // The file stays in the cache for now; it is removed in Cleanup once Dokan marks the
        // delete pending.
        hooks.DeleteRequested(Relative(fileName), path, false);
        return DokanResult.Success;
    }

    public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info)
    {
        var path = Full(fileName);
        // A folder counts as empty when the engine hides all of its entries, so a folder holding
        // only hidden entries may be deleted.
        if (Directory.EnumerateFileSystemEntries(path).Any(entry => !hooks.IsEntryHidden(Relative(Path.GetRelativePath(_root, entry)))))
            return DokanResult.DirectoryNotEmpty;
        hooks.DeleteRequested(Relative(fileName), path, true);
        return DokanResult.Success;
    }

    public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
    {
        var oldPath = Full(oldName);
        var newPath = Full(newName);
        var directory = Directory.Exists(oldPath);
        var targetExists = File.Exists(newPath) || Directory.Exists(newPath);
        // A rename that only changes case, such as "a.txt" to "A.txt", is let through even though
        // the target appears to exist.
        var caseOnly = string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase);
        // An existing target is refused unless replace is set and the source is a file; folders
        // are never moved over existing entries.
        if (targetExists && !caseOnly && (!replace || directory)) return DokanResult.FileExists;
        try
        {
            if (info.Context is Handle { Stream: { } stream, Closed: false } handle)
            {
                // The cache file is renamed while the drive keeps its handle; the handle's stream
                // is closed first so the rename is not refused by the open file.
                handle.Closed = true;
                stream.Dispose();
                hooks.FileClosed(handle.Relative, oldPath);
            }
            // The engine runs the move lambda; the drive's handle stays open but now has no
            // stream.
            hooks.PerformMove(Relative(oldName), Relative(newName), directory, replace, () =>
            {
                if (directory) Directory.Move(oldPath, newPath);
                else File.Move(oldPath, newPath, replace);
            });
            return DokanResult.Success;
        }
        catch (UnauthorizedAccessException) { return DokanResult.AccessDenied; }
        catch (IOException) { return DokanResult.AccessDenied; }
    }

    public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info)
    {
        if (info.Context is not Handle { Stream: { CanWrite: true } stream } handle) return DokanResult.AccessDenied;
        // Resizing counts as a change, so Cleanup reports FileChanged.
        lock (stream) stream.SetLength(length);
        handle.Changed = true;
        return DokanResult.Success;
    }

    public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info)
    {
        if (info.Context is not Handle { Stream: { CanWrite: true } stream } handle) return DokanResult.AccessDenied;
        // Only a smaller allocation changes anything: a 10 MB allocation on a 2 MB file does
        // nothing, while a 1 MB allocation truncates the file.
        lock (stream) if (length < stream.Length) { stream.SetLength(length); handle.Changed = true; }
        return DokanResult.Success;
    }

    /// <summary>
    /// Byte-range locks are accepted but not enforced.
    /// </summary>
    public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info) => DokanResult.Success;

    public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info) => DokanResult.Success;

    /// <summary>
    /// The drive's size and free space are the quota the server reports, not the local disk's.
    /// </summary>
    public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, IDokanFileInfo info)
    {
        // Capacity is queried on each call, and its free value fills both free-space outputs.
        var (total, free) = capacity();
        freeBytesAvailable = totalNumberOfFreeBytes = free;
        totalNumberOfBytes = total;
        return DokanResult.Success;
    }

    public NtStatus GetVolumeInformation(out string volumeLabel_, out FileSystemFeatures features, out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
    {
        volumeLabel_ = volumeLabel;
        fileSystemName = "NTFS";
        maximumComponentLength = 255;
        // The volume is reported as NTFS with these features, whatever file system the cache
        // folder uses.
        features = FileSystemFeatures.CasePreservedNames | FileSystemFeatures.CaseSensitiveSearch | FileSystemFeatures.PersistentAcls
            | FileSystemFeatures.SupportsRemoteStorage | FileSystemFeatures.UnicodeOnDisk;
        return DokanResult.Success;
    }

    public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity? security, AccessControlSections sections, IDokanFileInfo info)
    {
        // File security is not supported; callers receive NotImplemented.
        security = null;
        return DokanResult.NotImplemented;
    }

    public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info) => DokanResult.NotImplemented;

    public NtStatus Mounted(string mountPoint, IDokanFileInfo info) => DokanResult.Success;

    public NtStatus Unmounted(IDokanFileInfo info) => DokanResult.Success;

    public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
    {
        // Alternate streams are not listed.
        streams = [];
        return DokanResult.NotImplemented;
    }
}

/// <summary>
/// The hooks of a drive no engine watches through them (the two-way sync folder, which its
/// engine scans itself): every action runs as asked, nothing is hidden and nothing is reported.
/// </summary>
internal sealed class PlainMirrorHooks : IMirrorHooks
{
    /// <summary>
    /// One shared instance serves as the hooks for any drive that needs no engine.
    /// </summary>
    public static readonly PlainMirrorHooks Instance = new();
    public void PrepareFile(string relativePath, string cachePath, bool preserveExistingContent) { }
    public void FileOpened(string relativePath, string cachePath, bool created, bool writable) { }
    public void FileChanged(string relativePath, string cachePath) { }
    public void FileClosed(string relativePath, string cachePath) { }
    public void DirectoryCreated(string relativePath, string cachePath) { }
    public void EntryDeleted(string relativePath, bool isDirectory) { }
    public void EntryMoved(string oldRelativePath, string newRelativePath, bool isDirectory, bool replace) { }
    public bool IsEntryHidden(string relativePath) => false;
    public bool CanAccessDrive => true;
    public void NotifyEntryChanged(string relativePath) { }
    /// <summary>
    /// The visible length is the cache file's own length.
    /// </summary>
    public long VisibleFileLength(string relativePath, long localLength) => localLength;
    /// <summary>
    /// Both open hooks call the supplied factory directly and return its stream.
    /// </summary>
    public Stream OpenDataFile(string relativePath, string cachePath, bool preserveExistingContent, bool created, bool writable, Func<FileStream> open) => open();
    public FileStream OpenFile(string relativePath, string cachePath, bool preserveExistingContent, bool created, bool writable, Func<FileStream> open) => open();
    public void PerformDirectoryCreate(string relativePath, string cachePath, Action create) => create();
    public void DeleteRequested(string relativePath, string cachePath, bool isDirectory) { }
    public void DeleteRequestCompleted(string relativePath, bool deletePending) { }
    public void PerformDelete(string relativePath, bool isDirectory, Action deleteCache) => deleteCache();
    public void PerformMove(string oldPath, string newPath, bool isDirectory, bool replace, Action move) => move();
}
