/*
 * Holds what the recovery code needs: the installed executable's full path, a permit factory, a
 * restart action, an optional callback for a completed recovery, the client and dispatch mutex
 * names, and a dispatch gate on the dispatch mutex. Production wires the real installer paths, and
 * Isolated derives its names from the installed path.
 */
using System.Diagnostics;
namespace CylaVel;

/// <summary>Selects one immutable per-binary recovery helper and restart entry.</summary>
internal sealed class RecoveryBootstrapScope
{
    internal string Installed { get; }
    internal Func<UpdateRecoveryPermit> Permit { get; }
    internal Action Restart { get; }
    internal Action<UpdateApplyJournal.Receipt>? Recovered { get; }
    internal Func<IDisposable> DispatchGate { get; }
    internal string InstanceName { get; }
    internal string DispatchName { get; }
    private RecoveryBootstrapScope(
        string installed, Func<UpdateRecoveryPermit> permit,
        Action restart, string instanceName, string dispatchName,
        Action<UpdateApplyJournal.Receipt>? recovered = null)
    {
        // Stored as a full path so comparisons with HelperPath and with running processes'
        // executables use the same absolute form.
        Installed = Path.GetFullPath(installed);
        Permit = permit;
        Restart = restart;
        Recovered = recovered;
        InstanceName = instanceName;
        DispatchName = dispatchName;
        // The gate uses the same mutex name as the cold-start dispatch, so the helper and starting
        // clients serialize on one mutex.
        DispatchGate = () => RecoveryStartupController.EnterHelperDispatch(dispatchName);
    }
    /// <summary>
    /// Restart launches the installed executable with --installed from the install directory and
    /// disposes the handle without waiting. The Recovered callback reports a failure only for the
    /// legacy and postgres control planes.
    /// </summary>
    internal static RecoveryBootstrapScope Production() =>
        new(InstallerBootstrap.InstalledExecutable, UpdateRecoveryPermit.Production,
            () =>
            {
                var info = new ProcessStartInfo(InstallerBootstrap.InstalledExecutable)
                {
                    Arguments = "--installed", UseShellExecute = false,
                    WorkingDirectory = InstallerBootstrap.InstallDirectory
                };
                using var process = Process.Start(info) ?? throw new IOException("Cannot restart restored client");
            }, "Local\\CylaVel.Client", "Local\\CylaVel.RecoveryDispatch",
            receipt =>
            {
                // Exactly one completed refresh exists in the restored tree. Parent process
                // death during helper termination is indistinguishable by then, so parenthood
                // is not identity authority for the notification or journal cleanup.
                if (receipt.CommandId is not null && receipt.ControlPlane is "legacy" or "postgres")
                    InstallerBootstrap.ReportUpdateFailure(receipt.CommandId,
                        "Interrupted update restored previous executable before activation",
                        receipt.ControlPlane);
            });
    /// <summary>
    /// No Recovered callback is supplied, and the dispatch name is the instance name plus
    /// ".RecoveryDispatch".
    /// </summary>
    internal static RecoveryBootstrapScope Isolated(string installed, Action restart) =>
        new(installed, () => UpdateRecoveryPermit.Isolated(installed), restart,
            UpdateRecoveryPermit.FixtureInstanceName(installed),
            UpdateRecoveryPermit.FixtureInstanceName(installed) + ".RecoveryDispatch");
    /// <summary>
    /// For an installed path C:\App\client.exe and hash h, this gives
    /// C:\App\Updates\Recovery\h.exe.
    /// </summary>
    internal string HelperPath(string hash) =>
        Path.Combine(Path.GetDirectoryName(Installed)!, "Updates", "Recovery", hash + ".exe");
}
/// <summary>
/// ProcessId and StartedTicks are set only by a successful dispatch.
/// </summary>
internal sealed record RecoveryDispatchResult(
    string State, string Reason, int? ProcessId = null, long? StartedTicks = null);
