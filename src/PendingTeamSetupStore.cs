using System.Security.Cryptography;
using System.Text.Json;

namespace CylaVel;

sealed partial class PendingTeamSetupStore
{
    /// <summary>
    /// Decrypts and validates the journal; null when there is none. A journal that is too large,
    /// cannot be decrypted for this user or breaks a rule of Validate is refused.
    /// </summary>
    PendingTeamSetup? Read()
    {
        LocalPreservationStore.CheckOwnedPath(_path);
        if (!File.Exists(_path)) return null;
        if (new FileInfo(_path).Length > MaximumBytes)
            throw new InvalidDataException("Setup journal too large");
        byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
        try
        {
            using (var document = JsonDocument.Parse(raw))
                SyncStateStorage.RejectDuplicateProperties(document.RootElement);
            var state = JsonSerializer.Deserialize<PendingTeamSetup>(raw)
                ?? throw new InvalidDataException("Invalid pending team setup");
            Validate(state);
            return state;
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }
}
