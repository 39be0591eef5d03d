using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Composite read model for the certificate summary endpoint.
/// </summary>
/// <param name="PrimaryDNSName">Primary subject DNS name of the server row.</param>
/// <param name="Catalogue">Catalogue-side snapshot (signing inputs).</param>
/// <param name="LatestIssued">Summary of the most recent issued certificate observation, if any.</param>
public sealed record CertificateDetailResponse(
    [property: JsonPropertyName("primaryDnsName")] string PrimaryDNSName,
    CertificateCatalogueSnapshotResponse Catalogue,
    CertificateLatestIssuedSummaryResponse LatestIssued);
