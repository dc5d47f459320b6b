namespace CylaVel;
internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The recovery helper only finishes installation and exits; it never opens the UI or takes
        // the instance mutex.
        if (RecoveryBootstrap.IsHelper(args))
        {
            InstallerBootstrap.EnsureInstalled(args);
            return;
        }
        var registerIndex = Array.FindIndex(args,
            c => c.Equals("--register-shell-extension", StringComparison.OrdinalIgnoreCase));
        // The flag without a following path argument is ignored and startup continues normally.
        if (registerIndex >= 0 && registerIndex + 1 < args.Length)
        {
            Environment.ExitCode = ShellIntegration.RegisterElevated(args[registerIndex + 1]);
            return;
        }
        if (args.Contains("--create-desktop-shortcut", StringComparer.OrdinalIgnoreCase))
        {
            DesktopShortcut.Create();
            return;
        }
        // Surviving updater launchers predate runtime-specific distribution and may use
        // the universal command for a self-contained installer. Do not start a non-self-
        // contained process just long enough to exit.
        if (args.Contains("--mount-drive", StringComparer.OrdinalIgnoreCase))
        {
            Environment.ExitCode = 1;
            return;
        }
        // Installation comes before the single-instance mutex, so a copy that relaunches from the
        // install location does not hold it.
        if (!InstallerBootstrap.EnsureInstalled(args)) return;
        using var openSignal = new EventWaitHandle(false, EventResetMode.AutoReset,
            "Local\\CylaVel.OpenDrive");
        // A second copy does not start; with --open-drive it signals the running owner through the
        // event and exits.
        using var instance = new Mutex(true, "Local\\CylaVel.Client", out var owner);
        var requestDrive = args.Contains(
            "--open-drive",
            StringComparer.OrdinalIgnoreCase);
        if (!owner)
        {
            if (requestDrive) openSignal.Set();
            return;
        }
        // The executable identity is captured before the startup handshake, which later waits for
        // the same identity to complete.
        RuntimeExecutableIdentity.Current.Snapshot();
        // Only the bootstrap/elevated updater may create the single-use startup channel. Argument
        // position is not sufficient evidence; the owner proves its token, peer SID, and executable.
        var pipeIndex = Array.FindIndex(args,
            c => c.Equals("--update-startup-pipe", StringComparison.OrdinalIgnoreCase));
        // The pipe flag must appear exactly once, with a value, and the handshake must succeed
        // within 45 seconds, otherwise the process exits with code 1.
        if (pipeIndex >= 0 &&
            (pipeIndex + 1 >= args.Length ||
             args.Count(c => c.Equals("--update-startup-pipe", StringComparison.OrdinalIgnoreCase)) != 1 ||
             !UpdateStartupHandshake.EnterAsync(args[pipeIndex + 1], async () =>
             {
                 await RuntimeExecutableIdentity.Current.Completion.ConfigureAwait(false);
                 return RuntimeExecutableIdentity.Current.Snapshot();
             }, TimeSpan.FromSeconds(45)).GetAwaiter().GetResult()))
        {
            Environment.ExitCode = 1;
            return;
        }

        try
        {
            Application.Run(new MainForm(openSignal, requestDrive));
        }
        finally
        {
            // The drive mount is released even when the form loop throws.
            DriveMount.Dispose();
        }
    }
}
