using System.Text.Json.Serialization;
using AlreLio.Api.Endpoints;
using AlreLio.Api.Endpoints.Management;
using AlreLio.Shared.Api;
using AlreLio.Shared.Api.Cloud;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Cloud;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Requests;
using AlreLio.DNS.Sync;
using AlreLio.Hosting;

namespace AlreLio.Configuration.Json;

/// <summary>
/// Source-generation JSON metadata root for <b>System.Text.Json</b> usage on <em>AlreLio configuration, API and management</em> DTOs.
/// <para>
/// <b>Why a dedicated context:</b> Throughput and cold-start paths serialize these shapes constantly; reflection-based JSON
/// (default serializer options resolution) adds allocations, startup cost on first hit per type, and weaker trim analysis. Source
/// generation ships static converters once.
/// </para>
/// <para>
/// <b>Why all types share one context instance:</b> Configuration and response bodies are registered once here so serializers never
/// need to fall back to reflection for normal API traffic. A single assembly-wide root keeps the mental model local: grep this file
/// to see every JSON-serializable type on the management surface.
/// </para>
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase
)]
// Configuration
[JsonSerializable(typeof(AppConfig))]
[JsonSerializable(typeof(ManagedDNSDomain))]
[JsonSerializable(typeof(ManagedCertificate))]
[JsonSerializable(typeof(EffectiveTlsCertificate))]
[JsonSerializable(typeof(List<ManagedDNSDomain>))]
[JsonSerializable(typeof(CertificatesConfig))]
[JsonSerializable(typeof(WebServerConfig))]
// Auth
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(LoginResponse))]
// Domains
[JsonSerializable(typeof(DomainResponse))]
[JsonSerializable(typeof(CreateDomainRequest))]
[JsonSerializable(typeof(UpdateDomainRequest))]
[JsonSerializable(typeof(List<DomainResponse>))]
[JsonSerializable(typeof(DNSZoneResponse))]
[JsonSerializable(typeof(List<DNSZoneResponse>))]
// Certificate configs
[JsonSerializable(typeof(CertificateConfigResponse))]
[JsonSerializable(typeof(List<CertificateConfigResponse>))]
[JsonSerializable(typeof(CreateCertificateRequest))]
[JsonSerializable(typeof(UpdateCertificateRequest))]
// Certificates (issued certificate instances + bulk delete)
[JsonSerializable(typeof(CertificateListItemResponse))]
[JsonSerializable(typeof(List<CertificateListItemResponse>))]
[JsonSerializable(typeof(CertificateManagementTableRowResponse))]
[JsonSerializable(typeof(List<CertificateManagementTableRowResponse>))]
[JsonSerializable(typeof(BulkDeleteCertificatesRequest))]
[JsonSerializable(typeof(BulkDeleteCertificatesResponse))]
[JsonSerializable(typeof(CertificateDownloadRequest))]
[JsonSerializable(typeof(List<string>))]
// Certificate-related task log payloads
[JsonSerializable(typeof(CertificateTaskNamesPayload))]
[JsonSerializable(typeof(CertificateTaskDNSNamePayload))]
[JsonSerializable(typeof(CertificateTaskRenewResultPayload))]
[JsonSerializable(typeof(CertificateTaskAutoRenewPayload))]
[JsonSerializable(typeof(AcmeDNS01HookRequest))]
// Shared error envelope
[JsonSerializable(typeof(ApiErrorResponse))]
// DNS providers
[JsonSerializable(typeof(DNSProviderResponse))]
[JsonSerializable(typeof(CreateDNSProviderRequest))]
[JsonSerializable(typeof(UpdateDNSProviderRequest))]
[JsonSerializable(typeof(List<DNSProviderResponse>))]
[JsonSerializable(typeof(CreateDNSRecordManagementRequest))]
[JsonSerializable(typeof(UpdateDNSRecordManagementRequest))]
[JsonSerializable(typeof(CreateDNSProviderManagementRequest))]
[JsonSerializable(typeof(UpdateDNSProviderManagementRequest))]
// Registrar providers
[JsonSerializable(typeof(RegistrarProviderResponse))]
[JsonSerializable(typeof(CreateRegistrarProviderRequest))]
[JsonSerializable(typeof(UpdateRegistrarProviderRequest))]
[JsonSerializable(typeof(List<RegistrarProviderResponse>))]
[JsonSerializable(typeof(CreateRegistrarProviderManagementRequest))]
[JsonSerializable(typeof(UpdateRegistrarProviderManagementRequest))]
[JsonSerializable(typeof(TestRegistrarProviderRequest))]
// Licensing status
[JsonSerializable(typeof(LicensingStatusResponse))]
[JsonSerializable(typeof(LicensingEnabledFeatures))]
[JsonSerializable(typeof(LicensingProductAlertsResponse))]
[JsonSerializable(typeof(LicensingProductAlertResponse))]
[JsonSerializable(typeof(LicensingServerValidationResponse))]
[JsonSerializable(typeof(LicensingRevalidateTaskPayload))]
[JsonSerializable(typeof(LicensingRevalidateProductSummary))]
[JsonSerializable(typeof(LicensingRevalidateProductSummary[]))]
[JsonSerializable(typeof(List<LicensingRevalidateProductSummary>))]
[JsonSerializable(typeof(LicensingBindingListItemResponse))]
[JsonSerializable(typeof(List<LicensingBindingListItemResponse>))]
// DNS drift + sync apply journal
[JsonSerializable(typeof(DNSRecordResponse))]
[JsonSerializable(typeof(DNSRecordResponse[]))]
[JsonSerializable(typeof(List<DNSRecordResponse>))]
[JsonSerializable(typeof(DNSRecordProviderObservationResponse))]
[JsonSerializable(typeof(DNSRecordProviderObservationResponse[]))]
[JsonSerializable(typeof(DNSProviderComparisonProviderResponse))]
[JsonSerializable(typeof(DNSProviderComparisonProviderResponse[]))]
[JsonSerializable(typeof(ZoneDriftReportResponse))]
[JsonSerializable(typeof(DNSSyncApplyListItemDto))]
[JsonSerializable(typeof(DNSSyncApplyListItemDto[]))]
[JsonSerializable(typeof(List<DNSSyncApplyListItemDto>))]
[JsonSerializable(typeof(DNSSyncApplyDetailDto))]
// Startup aggregate readiness/health envelopes
[JsonSerializable(typeof(StartupNotReadyResponse))]
[JsonSerializable(typeof(HealthReadyResponse))]
// Agent enrollment tokens + bootstrap install commands
[JsonSerializable(typeof(EnrollmentTokenResponse))]
[JsonSerializable(typeof(EnrollmentSetupRequest))]
[JsonSerializable(typeof(EnrollmentSetupResponse))]
[JsonSerializable(typeof(EnrollmentCommandsResponse))]
[JsonSerializable(typeof(EnrollmentCommandStepResponse))]
[JsonSerializable(typeof(InstallPlaybookItemResponse))]
[JsonSerializable(typeof(InstallPlaybooksResponse))]
[JsonSerializable(typeof(CreateCertificatePolicyGrantRequest))]
// Agents page
[JsonSerializable(typeof(AgentListItemResponse))]
[JsonSerializable(typeof(List<AgentListItemResponse>))]
[JsonSerializable(typeof(AgentResponse))]
[JsonSerializable(typeof(BulkDeleteAgentsRequest))]
[JsonSerializable(typeof(BulkDeleteAgentsResponse))]
// Certificate requests page
[JsonSerializable(typeof(CertificateRequestListItemResponse))]
[JsonSerializable(typeof(List<CertificateRequestListItemResponse>))]
[JsonSerializable(typeof(CertificateRequestDetailResponse))]
[JsonSerializable(typeof(CertificateRequestCsrKeyResponse))]
[JsonSerializable(typeof(CertificateSubjectDetailResponse))]
[JsonSerializable(typeof(CertificateCatalogueSnapshotResponse))]
[JsonSerializable(typeof(CertificateLatestIssuedSummaryResponse))]
[JsonSerializable(typeof(CertificateDetailResponse))]
[JsonSerializable(typeof(CertificateVersionInfoResponse))]
[JsonSerializable(typeof(CertificateVersionManagementResponse))]
[JsonSerializable(typeof(CertificateVersionDetailResponse))]
[JsonSerializable(typeof(TaskLogLineResponse))]
[JsonSerializable(typeof(TaskLogStreamStatusResponse))]
// Cloud host pool
[JsonSerializable(typeof(CreateCloudHostRequest))]
[JsonSerializable(typeof(CloudHostResponse))]
[JsonSerializable(typeof(List<CloudHostResponse>))]
[JsonSerializable(typeof(AgentCloudStatusResponse))]
[JsonSerializable(typeof(ClaimCloudHostProvisionRequest))]
[JsonSerializable(typeof(ClaimCloudHostProvisionResponse))]
[JsonSerializable(typeof(ReportCloudHostProvisionRequest))]
[JsonSerializable(typeof(CloudHostProvisionStatus))]
public partial class AppJsonContext : JsonSerializerContext
{
}
