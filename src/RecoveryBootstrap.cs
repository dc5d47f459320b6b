/*
 * Recovers an interrupted update at cold start using two processes. Dispatch gets a decision from
 * the coordinator. On "recover" it copies the installed executable to a hash-named helper file,
 * checks its hash and launches it with the journal record, this process's id and start time, and
 * the expected hash. The helper, detected by IsHelper and run through RunHelper, checks those
 * exact arguments, its own location and hash, and the journal's command and version. It then waits
 * for the parent to exit, runs recovery under the dispatch gate and a permit, and restarts the
 * client when the previous image is in place. RecoveryStartupController skips all of this when
 * another client is running. It holds a cross-process dispatch mutex, retries deferred attempts
 * through a wait window, and keeps the mutex for the rest of the process after a successful
 * dispatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CylaVel;

/// <summary>Cold-start recovery boundary. It never opens the user interface while a selected interruption remains unresolved.</summary>
internal static class RecoveryBootstrap
{
    /// <summary>Atomically stages one selected recovery before single-instance arbitration.</summary>
    internal static RecoveryDispatchResult Dispatch(RecoveryBootstrapScope scope)
    {
        // Any action other than "recover" is passed back unchanged as the dispatch state.
        StartupRecoveryDecision selected = StartupRecoveryCoordinator.Select(scope.Installed);
        if (selected.Action != "recover") return new RecoveryDispatchResult(selected.Action, selected.Reason);
        try
        {
            string helper = PrepareHelper(scope, selected);
            using UpdateFileLease helperLease = new(helper);
            // The file is hashed again through a lease that is held until after the launch, so the
            // process started is the one whose hash matched.
            if (!helperLease.Hash().Equals(selected.TargetHash, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Helper verification changed");
            using Process parent = Process.GetCurrentProcess();
            ProcessStartInfo start = new(helper)
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(helper)! };
            // The order here must match what Parse expects: the flag followed by four name/value
            // pairs, nine entries in all.
            foreach (string argument in (string[])["--recover-update", "--apply-receipt", selected.RecordPath,
                "--parent-process-id", Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                "--parent-start-ticks", parent.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture),
                "--expected-sha256", selected.TargetHash])
                start.ArgumentList.Add(argument);
            // The returned result carries the child's id and start ticks; the child's handle is
            // disposed either way.
            Process child = Process.Start(start) ?? throw new IOException("Cannot launch recovery helper");
            try { return new RecoveryDispatchResult("dispatched", "waiting_for_parent_exit", child.Id, child.StartTime.ToUniversalTime().Ticks); }
            finally { child.Dispose(); }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { return new RecoveryDispatchResult("defer", "recovery_helper_unavailable"); }
    }

    /// <summary>
    /// Either reuses an existing helper whose length and hash match or creates a verified one. Any
    /// mismatch throws InvalidDataException, which Dispatch turns into a deferral.
    /// </summary>
    private static string PrepareHelper(RecoveryBootstrapScope scope, StartupRecoveryDecision selected)
    {
        using UpdateFileLease source = new(scope.Installed);
        long length = source.Length;
        // The source must be between 1 byte and 512 MiB (536,870,912 bytes), and its hash must
        // equal the selected target.
        if (length is < 1 or > 536_870_912L
            || !source.Hash().Equals(selected.TargetHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Recovery source differs from selected update");
        string target = scope.HelperPath(selected.TargetHash);
        UpdateFileLease.ValidatePath(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using IDisposable anchors = LocalPreservationStore.PinOwnedParents(Path.GetDirectoryName(target)!);
        // A helper file that is already present is reused only when both its length and its hash
        // match; a mismatching file is left in place rather than overwritten.
        if (File.Exists(target))
        {
            using UpdateFileLease existing = new(target);
            if (existing.Length != source.Length || !existing.Hash().Equals(selected.TargetHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Unknown helper retained; refusing to overwrite it");
            return target;
        }
        // The copy goes to a uniquely named temporary file that is flushed to disk and verified
        // before being renamed. The finally block deletes the temporary file only when a step
        // failed before the move.
        string temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.Copy(scope.Installed, temporary, false);
            using (FileStream stream = new(temporary, FileMode.Open, FileAccess.Write, FileShare.None)) stream.Flush(true);
            using (UpdateFileLease copy = new(temporary))
            {
                if (copy.Length != source.Length || !copy.Hash().Equals(selected.TargetHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Recovery helper copy checksum mismatch");
            }
            // With overwrite false, a target created by another process in the meantime makes this
            // throw an IOException instead of being replaced.
            File.Move(temporary, target, false);
            return target;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    internal static bool IsHelper(string[] args) => args.Contains("--recover-update", StringComparer.OrdinalIgnoreCase);

    internal static string RunHelper(RecoveryBootstrapScope scope, string currentImage, string[] args, TimeSpan? waitLimit = null)
    {
        Request request = Parse(args);
        currentImage = UpdateFileLease.ValidatePath(currentImage);
        // The helper must be running from the exact path Dispatch prepares for this hash.
        if (!currentImage.Equals(scope.HelperPath(request.Hash), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Recovery helper is outside its verified cache location");
        using UpdateFileLease self = new(currentImage);
        if (!self.Hash().Equals(request.Hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Recovery helper checksum mismatch");
        UpdateApplyJournal.Receipt previous = UpdateApplyJournal.ReadMetadata(request.Record, scope.Installed);
        // The journal record must name the same hash and a command, and the image's product
        // version, cut at the first '+', must equal the recorded target version.
        if (previous.TargetHash != request.Hash || previous.CommandId is null || previous.TargetVersion is null
            || FileVersionInfo.GetVersionInfo(currentImage).ProductVersion?.Split('+')[0] != previous.TargetVersion)
            throw new InvalidDataException("Recovery helper does not match the bound command/version");
        // The default wait of 30 seconds is also the longest that WaitForParent accepts.
        WaitForParent(scope.Installed, request.Parent, request.ParentTicks, waitLimit ?? TimeSpan.FromSeconds(30));
        using IDisposable? sequencing = scope.DispatchGate?.Invoke();
        StartupRecoveryDecision selected = new("recover", "helper_request", scope.Installed, request.Record,
            request.Hash, previous.CommandId, previous.TargetVersion);
        string result;
        using (UpdateRecoveryPermit permit = scope.Permit())
            result = StartupRecoveryCoordinator.ExecuteSelected(selected, permit);
        // The gate is released before Restart so the restarted client can take the dispatch mutex.
        // The using block disposes it a second time, and DispatchLease ignores that.
        if (result is "restored_previous_image" or "previous_image_present")
        {
            scope.Recovered?.Invoke(previous);
            sequencing?.Dispose();
            scope.Restart();
        }
        return result;
    }

    private static Request Parse(string[] args)
    {
        // The keys are then matched case-sensitively (ordinal), unlike the case-insensitive flag
        // test in IsHelper.
        if (args.Length != 9 || args[0] != "--recover-update") throw new InvalidDataException("Invalid recovery arguments");
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        for (int index = 1; index < args.Length; index += 2)
            if (!values.TryAdd(args[index], args[index + 1])) throw new InvalidDataException("Duplicate recovery argument");
        // NumberStyles.None accepts digits only, with no sign or whitespace. The parent id must be
        // positive and must not be this process. The hash must be exactly 64 lowercase hexadecimal
        // characters.
        if (!values.TryGetValue("--apply-receipt", out string? record)
            || !values.TryGetValue("--parent-process-id", out string? parentValue) || !int.TryParse(parentValue, NumberStyles.None, CultureInfo.InvariantCulture, out int parent)
            || parent <= 0 || parent == Environment.ProcessId
            || !values.TryGetValue("--parent-start-ticks", out string? ticksValue)
            || !long.TryParse(ticksValue, NumberStyles.None, CultureInfo.InvariantCulture, out long ticks)
            || ticks <= 0 || ticks > DateTime.MaxValue.Ticks
            || !values.TryGetValue("--expected-sha256", out string? hash) || hash.Length != 64
            || !hash.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new InvalidDataException("Invalid bound recovery request");
        return new(record, parent, ticks, hash);
    }

    private static void WaitForParent(string installed, int pid, long ticks, TimeSpan limit)
    {
        if (limit <= TimeSpan.Zero || limit > TimeSpan.FromSeconds(30)) throw new ArgumentOutOfRangeException(nameof(limit));
        Process process;
        // An ArgumentException means no process has that id, so the parent has already exited.
        try { process = Process.GetProcessById(pid); }
        catch (ArgumentException) { return; }
        using (process)
        {
            if (process.HasExited) return;
            // Matching start time and executable path make sure a reused process id is not
            // mistaken for the parent.
            if (process.StartTime.ToUniversalTime().Ticks != ticks
                || !string.Equals(RuntimeExecutableIdentity.ExecutableOf(process), installed, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Recovery parent identity changed");
            // A timeout throws before recovery begins, so nothing on disk has been touched.
            if (!RuntimeExecutableIdentity.WaitForExitOf(process, (int)limit.TotalMilliseconds)) throw new IOException("Recovery parent is still running; no files changed");
        }
    }

    private sealed record Request(string Record, int Parent, long ParentTicks, string Hash);
}

/// <summary>Dispatch/continue seam and physically separate recovery dispatch/wait window.</summary>
internal static class RecoveryStartupController
{
    /// <summary>
    /// Holds the dispatch mutex after a successful dispatch instead of releasing it, so it stays
    /// owned until this process ends. The helper's TryEnter then finds it abandoned and proceeds.
    /// </summary>
    private static System.Threading.Mutex? _exitOwnedDispatch;

    internal static bool ShouldContinue(string[] args)
    {
        // A process launched with an update startup pipe skips recovery dispatch completely.
        if (args.Contains("--update-startup-pipe", StringComparer.OrdinalIgnoreCase)) return true;
        RecoveryDispatchResult result = RunColdStart(RecoveryBootstrapScope.Production(), attempt =>
        { using RecoveryWaitForm wait = new(attempt); Application.Run(wait); return wait.Result; });
        return result.State == "continue";
    }

    /// <summary>Pure composition seam for tests; the production Windows window owns the visible wait state.</summary>
    internal static RecoveryDispatchResult RunColdStart(RecoveryBootstrapScope scope,
        Func<Func<RecoveryDispatchResult>, RecoveryDispatchResult> wait)
    {
        // Opens the client mutex without taking ownership, only to learn whether it already
        // exists; an existing client is left to run and recovery is not attempted.
        using (new System.Threading.Mutex(false, scope.InstanceName, out bool createdNew))
            if (!createdNew) return new RecoveryDispatchResult("continue", "existing_instance");
        System.Threading.Mutex dispatch = new(false, scope.DispatchName);
        // The non-blocking entry fails while another process is dispatching, and this process then
        // exits.
        if (!TryEnter(dispatch)) { dispatch.Dispose(); return new RecoveryDispatchResult("exit", "duplicate_recovery_dispatch"); }
        bool ownershipTransferred = false;
        try
        {
            RecoveryDispatchResult Attempt() => DispatchChecked(scope);
            RecoveryDispatchResult result = Attempt();
            // Only a deferral opens the wait window; the window's final result replaces the first
            // one.
            if (result.State == "defer") result = wait(Attempt);
            if (result.State == "dispatched") { _exitOwnedDispatch = dispatch; ownershipTransferred = true; }
            return result;
        }
        finally
        { if (!ownershipTransferred) { dispatch.ReleaseMutex(); dispatch.Dispose(); } }
    }

    private static RecoveryDispatchResult DispatchChecked(RecoveryBootstrapScope scope)
    {
        // Every exception is turned into a deferral, so the wait window retries instead of startup
        // failing.
        try { return RecoveryBootstrap.Dispatch(scope); }
        catch { return new RecoveryDispatchResult("defer", "recovery_evidence_unavailable"); }
    }

    /// <summary>Serializes destructive recovery across processes; abandonment is treated as a liveness proof.</summary>
    internal static IDisposable EnterHelperDispatch(string dispatchName)
    {
        System.Threading.Mutex mutex = new(false, dispatchName);
        if (!TryEnter(mutex)) { mutex.Dispose(); throw new IOException("Another recovery dispatch is active"); }
        return new DispatchLease(mutex);
    }

    /// <summary>
    /// WaitOne(0) does not block. An AbandonedMutexException still hands ownership to the caller,
    /// so it counts as entering.
    /// </summary>
    private static bool TryEnter(System.Threading.Mutex mutex)
    {
        try { return mutex.WaitOne(0); }
        catch (System.Threading.AbandonedMutexException) { return true; }
    }

    /// <summary>
    /// Dispose is idempotent because RunHelper releases the lease early and its using block
    /// disposes it again.
    /// </summary>
    private sealed class DispatchLease(System.Threading.Mutex mutex) : IDisposable
    {
        private bool _released;
        public void Dispose()
        {
            if (_released) return;
            _released = true; mutex.ReleaseMutex(); mutex.Dispose();
        }
    }

    private sealed class RecoveryWaitForm : Form
    {
        /// <summary>
        /// Retries automatically every 15 seconds.
        /// </summary>
        private readonly System.Windows.Forms.Timer _retry = new(){Interval = 15_000};
        private bool _running;
        /// <summary>
        /// Stays "exit" when the user closes the window before any attempt succeeds.
        /// </summary>
        internal RecoveryDispatchResult Result { get; private set; } = new("exit", "window_closed");
        internal RecoveryWaitForm(Func<RecoveryDispatchResult> attempt)
        {
            Text = "Veltemex — Update recovery";
            ClientSize = new(440, 175);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; Font = new("Segoe UI", 10F);
            Label label = new() { Dock = DockStyle.Fill, Padding = new(25), TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Text = "Waiting to safely recover an interrupted update.\nYour files and pending work are preserved.\nThe system will retry automatically." };
            Button retry = new() { Text = "Try again", Dock = DockStyle.Bottom, Height = 38 };
            // One handler serves both the button and the timer. _running stops attempts from
            // overlapping, and the attempt runs on the thread pool so the window keeps responding.
            async void Attempt(object? sender, EventArgs args)
            {
                if (_running) return; _running = true; retry.Enabled = false;
                RecoveryDispatchResult observed;
                try { observed = await System.Threading.Tasks.Task.Run(attempt); }
                catch { observed = new("defer", "recovery_evidence_unavailable"); }
                // The form may have been disposed during the await, and its controls must not be
                // touched then.
                if (IsDisposed) return;
                _running = false; retry.Enabled = true;
                // Only "continue" or "dispatched" closes the window; any other state leaves it
                // open to retry.
                if (observed.State is "continue" or "dispatched") { Result = observed; _retry.Stop(); Close(); }
            }
            Controls.Add(label); Controls.Add(retry);
            retry.Click += Attempt; _retry.Tick += Attempt; _retry.Start();
        }
        protected override void Dispose(bool disposing) { if (disposing) _retry.Dispose(); base.Dispose(disposing); }
        /// <summary>
        /// Closing is refused while an attempt is still running.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) { if (_running) e.Cancel = true; base.OnFormClosing(e); }
    }
}
