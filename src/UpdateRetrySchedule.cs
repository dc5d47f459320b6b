namespace CylaVel;

/// <summary>
/// A client may still be running the release that caused a recovery loop.
/// Bound that loop without disabling the recovery path after a fixed retry
/// count. Each identical command receives a finite capped exponential delay;
/// any different release or hash replaces it.
/// </summary>
internal sealed class UpdateRetrySchedule {
    private string _identity = "";
    private int _failures;
    private DateTime _nextAttempt;

    internal bool CanAttempt(ClientUpdateCommand command, DateTime now) {
        // Hash case is ignored, so only a change of version or hash resets the count.
        var identity = command.TargetVersion + ":" + command.Sha256.ToLowerInvariant();
        if (_identity != identity) {
            _identity = identity;
            _failures = 0;
            _nextAttempt = DateTime.MinValue;
        }
        return now >= _nextAttempt;
    }

    internal void Record(UpdateAttemptOutcome outcome, DateTime now) {
        if (outcome == UpdateAttemptOutcome.Failed) {
            // Failures cap at 5, giving delays of 60, 120, 240, 480, then 600 seconds, since 30
            // times 2 to the 5th is 960 and is clamped.
            _failures = Math.Min(5, _failures + 1);
            _nextAttempt = now.AddSeconds(Math.Min(600, 30 * Math.Pow(2, _failures)));
        } else {
            _failures = 0;
            // Any outcome other than Failed clears the count but still waits 250 ms.
            _nextAttempt = now.AddMilliseconds(250);
        }
    }
}
