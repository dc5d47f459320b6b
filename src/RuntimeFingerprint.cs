/*
 * Pairs a SHA-256 string with a size as one value.
 */
using System.Text.Json;

namespace CylaVel;

/// <summary>
/// Record equality requires both hash and size to match.
/// </summary>
internal sealed record RuntimeFingerprint(string Sha256, long Size);
