using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Domain;

namespace AlreLio.Data.Persistence.Domain;

/// <summary>
/// Shared mutations for persisted domain registration snapshot rows.
/// </summary>
internal static class DomainRegistrationStateMutations
{
    /// <summary>
    /// Clears registrar snapshot fields for unsupported TLD families.
    /// </summary>
    public static void ApplyUnsupportedTldState(
        DomainRegistrationStateEntity stateRow,
        DateTime utcNow)
    {
        // Clearing the error and next check time leaves the row in the shape that the
        // unsupported-state checks recognise as a settled outcome.
        stateRow.LastCheckError = null;
        stateRow.LastCheckedAtUtc = utcNow;
        stateRow.NextCheckAtUtc = null;
        stateRow.RegistrarName = null;
        stateRow.ExpiresAtUtc = null;
        // Lock kind is reset to the literal "unknown", and contacts to an empty snapshot, rather
        // than null.
        stateRow.TransferLockKind = "unknown";
        stateRow.ContactsSnapshotJson =
            new AlreLio.Shared.Persistence.Domain.DomainRegistrationContactsSnapshot().ToJson();
    }
}
