namespace CylaVel;

/// <summary>
/// Owns the irreversible edge of update activation. A caller may release its
/// staging claim only until the launch succeeds; after that the claim is kept.
/// </summary>
internal static class UpdateApplyCoordinator {
    /// <summary>
    /// Runs announce, prepare and launch in that order, checking cancellation before each step.
    /// Release runs exactly once on every path that does not reach a finished launch: cancellation,
    /// an exception, or prepare returning false.
    /// </summary>
    internal static async Task<bool> TryApplyAsync(
        Func<CancellationToken, Task> announce,
        Func<CancellationToken, Task<bool>> prepare,
        Action launch,
        Action release,
        CancellationToken token) {
        var launched = false;
        try {
            token.ThrowIfCancellationRequested();
            await announce(token);
            token.ThrowIfCancellationRequested();
            if (!await prepare(token)) return false;
            token.ThrowIfCancellationRequested();
            launch();
            // Set only after launch returns, so a throwing launch still releases.
            launched = true;
            return true;
        } finally {
            if (!launched) release();
        }
    }
}
