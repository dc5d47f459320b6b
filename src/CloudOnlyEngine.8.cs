using DokanNetMirror;

namespace CylaVel;

internal sealed partial class CloudOnlyEngine : ISyncActivitySource, IDisposable, IMirrorHooks, IUpdateParticipant
{
    public FileStream OpenFile(string relativePath, string cachePath, bool preserveExistingContent,
        bool created, bool writable, Func<FileStream> open)
    {
        PrepareFile(relativePath, cachePath, preserveExistingContent);
        var stream = open();
        try { FileOpened(relativePath, cachePath, created, writable); return stream; }
        catch { stream.Dispose(); FileClosed(relativePath, cachePath); throw; }
    }
    public void PerformDirectoryCreate(string relativePath, string cachePath, Action create)
    { create(); DirectoryCreated(relativePath, cachePath); }
    public void PerformDelete(string relativePath, bool isDirectory, Action deleteCache)
    { deleteCache(); EntryDeleted(relativePath, isDirectory); }
}
