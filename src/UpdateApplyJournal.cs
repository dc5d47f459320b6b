/*
 * Journals an in-place replacement of an installed file as a small JSON receipt stored beside the
 * backup, and lets a later process judge or undo an interrupted attempt from it. The constructor
 * checks the paths, pins the parent directories, creates an exclusive lock file and writes a
 * receipt in phase "prepared". The Record methods then move the phase forward through prepared,
 * replaced, backup_published and commit_intent, and rolled_back can be set from any phase. Examine
 * later reopens the lock and the receipt, checks every binding, and compares the hashes of the
 * installed file and both backups to pick an outcome string. With a permit, it may restore the
 * backup and mark the receipt rolled_back.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CylaVel;

internal sealed class UpdateApplyJournal:IDisposable
{
    /// <summary>
    /// Schema must be 1. Root is the identity of the installed file's directory, taken at creation
    /// and compared again on every read.
    /// </summary>
    internal sealed record Receipt(
        int Schema, string Installed, string Prepared, string Backup, string PendingBackup,
        string TargetHash, string? PreviousHash, CacheEntryIdentity Root, string Phase,
        string? CommandId, string? TargetVersion, string? ControlPlane = null);
    /// <summary>
    /// Validate rejects any phase string not in this list.
    /// </summary>
    static readonly string[] Phases={"prepared","replaced","backup_published","commit_intent","rolled_back"};
    /// <summary>
    /// The lock file is held open with FileShare.None for the journal's lifetime, so Examine, which
    /// opens it the same way, cannot run while this journal is live.
    /// </summary>
    readonly FileStream _owner;
    readonly IDisposable _parents;
    Receipt _receipt;
    internal string RecordPath{get;}
    internal string Phase=>_receipt.Phase;
    /// <summary>
    /// Called with a marker name at fixed points, so an interruption can be simulated between a
    /// file operation and its receipt write.
    /// </summary>
    internal Action<string>? TestBoundary{get;set;}
    internal UpdateApplyJournal(
        string installed,
        string prepared,
        string backup,
        string pendingBackup,
        string targetHash,
        string? previousHash,
        string? commandId=null,
        string? targetVersion=null,
        string? controlPlane=null)
    {
        installed=UpdateFileLease.ValidatePath(installed);
        prepared=UpdateFileLease.ValidatePath(prepared);
        backup=UpdateFileLease.ValidatePath(backup);
        pendingBackup=UpdateFileLease.ValidatePath(pendingBackup);
        RecordPath=backup+".apply.json";
        string root=Path.GetDirectoryName(installed)!;
        // Hashes are lowercased because HashShape accepts only lowercase hex and Examine compares
        // hashes with plain equality.
        _receipt=new(1,installed,prepared,backup,pendingBackup,targetHash.ToLowerInvariant(),
            previousHash?.ToLowerInvariant(),
            CacheEntryIdentity.Read(root) ?? throw new IOException("Missing install root"),
            "prepared",commandId,targetVersion,controlPlane);
        Validate(_receipt,installed,RecordPath);
        _parents=LocalPreservationStore.PinOwnedParents(Path.GetDirectoryName(RecordPath)!);
        FileStream? owner=null;
        // On failure the lock stream and directory pins are released before rethrowing.
        try{
            // A leftover receipt from another attempt is refused rather than overwritten, and the
            // first write also passes replace=false.
            if(File.Exists(RecordPath)) throw new IOException("Apply receipt already exists");
            owner=new(RecordPath+".lock",FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None);
            UpdateFileLease.RequireSingleLink(owner);_owner=owner;Write(_receipt,false);
        }catch{owner?.Dispose();_parents.Dispose();throw;}
    }
    internal void RecordReplaced()
    {TestBoundary?.Invoke("replace_before_record");Advance("prepared","replaced");}
    internal void RecordBackupPublished()
    {TestBoundary?.Invoke("backup_before_record");Advance("replaced","backup_published");}
    internal void RecordCommitIntent()=>Advance("backup_published","commit_intent");
    /// <summary>
    /// Idempotent: a second call writes nothing and skips the test hook.
    /// </summary>
    internal void RecordRolledBack()
    {
        if(_receipt.Phase=="rolled_back")return;
        // The receipt is written before the in-memory phase changes, so a failed write leaves
        // Phase unchanged.
        var next=_receipt with{Phase="rolled_back"};Write(next,true);_receipt=next;
        TestBoundary?.Invoke("rolled_back");
    }
    /// <summary>
    /// Enforces strict order. For example, RecordCommitIntent while the phase is "replaced" throws
    /// and writes nothing.
    /// </summary>
    void Advance(string from,string to)
    {
        if(_receipt.Phase!=from)throw new InvalidOperationException("Invalid apply journal transition");
        var next=_receipt with{Phase=to};Write(next,true);_receipt=next;
        TestBoundary?.Invoke(to);
    }
    void Write(Receipt receipt,bool replace)
    {
        WriteRecord(RecordPath,receipt,replace);
    }
    static void WriteRecord(string recordPath,Receipt receipt,bool replace)
    {
        byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(receipt);
        // The 16 KiB cap (16384 bytes) matches the cap Examine applies when reading.
        if(bytes.Length>16*1024)throw new InvalidDataException("Oversized apply receipt");
        LocalPreservationStore.CheckOwnedPath(recordPath);
        var temp=recordPath+".tmp-"+Guid.NewGuid().ToString("N");
        try{
            // WriteThrough plus Flush(true) puts the bytes on disk before the move, so RecordPath
            // only ever receives a fully written receipt.
            using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough))
            {
                stream.Write(bytes);stream.Flush(true);
            }
            File.Move(temp,recordPath,replace);
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// Without a permit or callback, Examine only reports an outcome and never writes.
    /// </summary>
    internal static string Inspect(string recordPath,string expectedInstalled)=>
        Examine(recordPath,expectedInstalled,null);
    internal static Receipt ReadMetadata(string recordPath,string expectedInstalled)
    {
        Receipt? receipt=null;
        Examine(recordPath,expectedInstalled,null,value=>receipt=value);
        return receipt??throw new InvalidDataException("Missing apply metadata");
    }
    /// <summary>
    /// The permit is checked against its own installed path before anything is examined. Passing it
    /// is what allows the rolled_back rewrite and Restore.
    /// </summary>
    internal static string RecoverBeforeActivation(string recordPath,UpdateRecoveryPermit permit)
    {permit.Require(permit.Installed);return Examine(recordPath,permit.Installed,permit);}
    static string Examine(string recordPath,string expectedInstalled,
        UpdateRecoveryPermit? permit,Action<Receipt>? metadata=null)
    {recordPath=UpdateFileLease.ValidatePath(recordPath);expectedInstalled=UpdateFileLease.ValidatePath(expectedInstalled);
        string root=Path.GetDirectoryName(expectedInstalled)!;
        // The receipt must sit under the installed file's directory and carry the suffix the
        // constructor gives it.
        if(!Inside(recordPath,root)||!recordPath.EndsWith(".apply.json",StringComparison.Ordinal))
        throw new InvalidDataException("Apply receipt outside expected install root");
        using(LocalPreservationStore.PinOwnedParents(root))
        using(LocalPreservationStore.PinOwnedParents(Path.GetDirectoryName(recordPath)!))
        {
            LocalPreservationStore.CheckOwnedPath(recordPath+".lock");
            // This fails while a live journal still holds the lock, so recovery runs only after
            // the owner has disposed.
            using var owner=new FileStream(recordPath+".lock",FileMode.Open,FileAccess.ReadWrite,FileShare.None);
            UpdateFileLease.RequireSingleLink(owner);
            // The lock file is created empty and never written, so any content means it is not
            // this journal's lock.
            if(owner.Length!=0)throw new InvalidDataException("Unknown apply owner file");
            using var stream=new FileStream(recordPath,FileMode.Open,FileAccess.Read,FileShare.Read);
            UpdateFileLease.RequireSingleLink(stream);
            if(stream.Length>16*1024)throw new InvalidDataException("Oversized apply receipt");
            using var document=JsonDocument.Parse(stream);
            SyncStateStorage.RejectDuplicateProperties(document.RootElement);
            // Required constructor parameters make a receipt with missing fields fail instead of
            // taking default values.
            var receipt=document.RootElement.Deserialize<Receipt>(
                new JsonSerializerOptions{RespectRequiredConstructorParameters=true})
                ??throw new InvalidDataException("Empty apply receipt");
            Validate(receipt,expectedInstalled,recordPath);
            // The receipt stream is closed before any rewrite of the receipt file below.
            stream.Dispose();
            if(metadata is not null){metadata(receipt);return "metadata_read";}
            // Activation may already have consumed the temporary image or begun
            // terminalizing the attempt. In-place rollback is safe only in the
            // explicit pre-commit phase.
            if(receipt.Phase=="commit_intent")return "activation_may_have_started";
            // Example: PreviousHash "ab…", and the installed file hashes to "ab…", so the old
            // image is already in place. If the installed file is missing, current is null, which
            // matches neither hash, and the result is unknown_image_preserve.
            string? current=HashIfPresent(receipt.Installed);
            if(current==receipt.PreviousHash&&current is not null)
            {
                if(permit is not null&&receipt.Phase!="rolled_back")
                    WriteRecord(recordPath,receipt with{Phase="rolled_back"},true);
                return "previous_image_present";
            }
            if(current!=receipt.TargetHash)return "unknown_image_preserve";
            // The receipt says rolled back, yet the installed file holds the target image.
            if(receipt.Phase=="rolled_back")return "receipt_image_mismatch_preserve";
            // A null PreviousHash means there is no prior image to restore, so the result falls
            // through to missing_backup_preserve.
            if(receipt.PreviousHash is not null)
            {
                // Backup is preferred, and PendingBackup is used only if Backup does not hash to
                // PreviousHash.
                string? backup=HashIfPresent(receipt.Backup)==receipt.PreviousHash
                    ?receipt.Backup:HashIfPresent(receipt.PendingBackup)==receipt.PreviousHash
                    ?receipt.PendingBackup:null;
                if(backup is not null)
                    return permit is null?"pre_activation_backup_available":Restore(recordPath,receipt,backup,permit);
            }
            return "missing_backup_preserve";
        }
    }
    static string Restore(string recordPath,Receipt receipt,string backup,
        UpdateRecoveryPermit permit)
    {
        // Both hashes are checked again under leases, because the files may have changed since
        // Examine hashed them.
        permit.Require(receipt.Installed);
        using var previousLease=new UpdateFileLease(backup);
        if(!previousLease.Hash().Equals(receipt.PreviousHash,StringComparison.OrdinalIgnoreCase))
        throw new IOException("Recovery backup changed");
        using(var currentLease=new UpdateFileLease(receipt.Installed))
        if(!currentLease.Hash().Equals(receipt.TargetHash,StringComparison.OrdinalIgnoreCase))
        throw new IOException("Recovery target changed");
        // The temp copy sits beside the installed file for File.Replace. The displaced target
        // image is kept under a unique name next to the backup.
        string temp=receipt.Installed+".recover-"+Guid.NewGuid().ToString("N")+".new";
        string rejected=receipt.Backup+".recovery-rejected-"+Guid.NewGuid().ToString("N")+".bin";
        try{
            File.Copy(backup,temp,false);
            // Flushes the copied bytes to disk before they are verified and swapped in.
            using(var stream=new FileStream(temp,FileMode.Open,FileAccess.Write,FileShare.None))
            stream.Flush(true);
            using(var copyLease=new UpdateFileLease(temp))
            if(!copyLease.Hash().Equals(receipt.PreviousHash,StringComparison.OrdinalIgnoreCase))
            throw new IOException("Recovery copy checksum mismatch");
            File.Replace(temp,receipt.Installed,rejected,true);
            using(var restoredLease=new UpdateFileLease(receipt.Installed))
            if(!restoredLease.Hash().Equals(receipt.PreviousHash,StringComparison.OrdinalIgnoreCase))
            throw new IOException("Restored image checksum mismatch");
            // rolled_back is recorded only after the restored file has been verified.
            WriteRecord(recordPath,receipt with{Phase="rolled_back"},true);
            return "restored_previous_image";
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// Returns null for a missing file. The hash is lowercased so it compares directly with the
    /// stored hashes.
    /// </summary>
    static string? HashIfPresent(string path)
    {
        if(!File.Exists(path))return null;
        using var lease=new UpdateFileLease(path);return lease.Hash().ToLowerInvariant();
    }
    static void Validate(Receipt receipt,string expectedInstalled,string recordPath)
    {
        string expectedRoot=Path.GetDirectoryName(expectedInstalled)!;
        // Binds the receipt to this install: same installed path, same directory identity, known
        // phase, well-formed hashes, and a record path derived from Backup.
        if(receipt.Schema!=1||receipt.Installed!=expectedInstalled||
            receipt.Root!=CacheEntryIdentity.Read(expectedRoot)||!Phases.Contains(receipt.Phase)||
            !HashShape(receipt.TargetHash)||(receipt.PreviousHash is not null&&!HashShape(receipt.PreviousHash))||
            recordPath!=receipt.Backup+".apply.json")
            throw new InvalidDataException("Invalid apply receipt binding");
        bool hasCommand=receipt.CommandId is not null,hasVersion=receipt.TargetVersion is not null;
        // CommandId and TargetVersion must both be present or both absent. ControlPlane may be
        // null, "legacy" or "postgres". CommandId must be 16–64 lowercase hex characters, and
        // TargetVersion must parse as a Version within 40 characters.
        if(hasCommand!=hasVersion||receipt.ControlPlane is not null and not "legacy" and not "postgres"||hasCommand&&
            (!System.Text.RegularExpressions.Regex.IsMatch(receipt.CommandId!,"\\A[a-f0-9]{16,64}\\z")||
            receipt.TargetVersion!.Length>40||!Version.TryParse(receipt.TargetVersion,out _)))
            throw new InvalidDataException("Invalid apply command binding");
        // Each path must already be in the form ValidatePath returns and must lie under the root.
        foreach(var child in new[]{receipt.Prepared,receipt.Backup,receipt.PendingBackup})
            if(UpdateFileLease.ValidatePath(child)!=child||!Inside(child,expectedRoot))
                throw new InvalidDataException("Apply path outside install root");
        // The four paths must differ ignoring case, and PendingBackup must be Backup + ".pending-"
        // followed by exactly 32 characters.
        if(new[]{receipt.Prepared,receipt.Installed,receipt.Backup,receipt.PendingBackup}
           .Distinct(StringComparer.OrdinalIgnoreCase).Count()!=4||
           !receipt.PendingBackup.StartsWith(receipt.Backup+".pending-",StringComparison.Ordinal)||
           receipt.PendingBackup.Length!=receipt.Backup.Length+".pending-".Length+32)
            throw new InvalidDataException("Invalid apply file identities");
    }
    /// <summary>
    /// The separator is required so that root "C:\app" does not match "C:\app2\x". Case is ignored.
    /// </summary>
    static bool Inside(string path,string root)=>
        path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts only 64 lowercase hexadecimal characters.
    /// </summary>
    static bool HashShape(string? hash)=>hash is not null&&hash.Length==64&&hash.All(c=>c is >='0' and<='9' or>='a' and<='f');
    /// <summary>
    /// Releases the lock and the pins. The lock file stays on disk, and Examine requires it to
    /// exist.
    /// </summary>
    public void Dispose(){_owner.Dispose();_parents.Dispose();}
}
