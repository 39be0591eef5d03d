using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>Builds the operator-visible certificate request detail from persisted rows only.</summary>
public interface ICertificateRequestDetailService
{
    /// <summary>
    /// Reads only persisted rows and makes no live CA or provider calls, so the detail reflects the
    /// last saved state.
    /// </summary>
    Task<CertificateRequestDetailModel> GetAsync(
            Guid requestId,
            CancellationToken ct = default);
}
