/*
 * Declares CRUD for CA profiles and for the backends nested under each profile. Every backend
 * operation takes the owning profile id first.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public interface ICaProfileMutationService
{
  Task<IReadOnlyList<CaProfileEntity>> ListProfilesAsync(CancellationToken ct = default);
  Task<CaProfileEntity> GetProfileAsync(Guid id, CancellationToken ct = default);
  Task<CaProfileEntity> AddProfileAsync(string name, CancellationToken ct = default);
  Task<CaProfileEntity> UpdateProfileAsync(Guid id, string name, CancellationToken ct = default);
  Task DeleteProfileAsync(Guid id, CancellationToken ct = default);

  Task<IReadOnlyList<CaProfileBackendEntity>> ListBackendsAsync(Guid profileId, CancellationToken ct = default);
  Task<CaProfileBackendEntity> GetBackendAsync(Guid profileId, Guid backendId, CancellationToken ct = default);
  Task<CaProfileBackendEntity> AddBackendAsync(
    Guid profileId,
    string systemCaKind,
    int priority,
    Guid? idCredentialSecret,
    CancellationToken ct = default);
  /// <summary>
  /// UpdateBackendAsync pairs a nullable idCredentialSecret with a clearCredentialSecret flag, so
  /// passing a null id and asking to clear are separate arguments. Priority is nullable here but
  /// required in AddBackendAsync.
  /// </summary>
  Task<CaProfileBackendEntity> UpdateBackendAsync(
    Guid profileId,
    Guid backendId,
    string systemCaKind,
    int? priority,
    Guid? idCredentialSecret,
    bool clearCredentialSecret,
    CancellationToken ct = default);
  Task DeleteBackendAsync(Guid profileId, Guid backendId, CancellationToken ct = default);
}
