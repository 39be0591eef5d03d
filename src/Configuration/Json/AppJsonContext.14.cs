using AlreLio.Shared.Configuration;
using AlreLio.Shared.Api;
using AlreLio.Api.Endpoints.Management;
using AlreLio.Shared.Persistence.Certificate;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AlreLio.Shared.Persistence.Requests;
using AlreLio.Shared.Api.Cloud;
using AlreLio.Shared.Persistence.Cloud;
using AlreLio.Hosting;

namespace AlreLio.Configuration.Json;

/// <summary>
/// Provides JSON serialization context for management API request/response types.
/// Used for AOT-compatible JSON serialization and deserialization of alrelio config and API DTOs.
/// </summary>
/// <remarks>
/// This context supports serialization of configuration types (AppConfig, ManagedDNSDomain, etc.)
/// and API request/response DTOs (LoginRequest, LoginResponse, etc.) using System.Text.Json source generation.
/// </remarks>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AppConfig))]
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(LoginResponse))]
[JsonSerializable(typeof(ManagedDNSDomain))]
[JsonSerializable(typeof(List<ManagedDNSDomain>))]
[JsonSerializable(typeof(DomainResponse))]
[JsonSerializable(typeof(List<DomainResponse>))]
[JsonSerializable(typeof(DNSZoneResponse))]
[JsonSerializable(typeof(List<DNSZoneResponse>))]
[JsonSerializable(typeof(ManagedCertificate))]
[JsonSerializable(typeof(EffectiveTlsCertificate))]
[JsonSerializable(typeof(CertificateConfigResponse))]
[JsonSerializable(typeof(List<CertificateConfigResponse>))]
[JsonSerializable(typeof(CertificatesConfig))]
[JsonSerializable(typeof(WebServerConfig))]
[JsonSerializable(typeof(CertificateCatalogueSnapshotResponse))]
[JsonSerializable(typeof(CertificateLatestIssuedSummaryResponse))]
[JsonSerializable(typeof(CertificateDetailResponse))]
[JsonSerializable(typeof(CertificateListItemResponse))]
[JsonSerializable(typeof(List<CertificateListItemResponse>))]
[JsonSerializable(typeof(CertificateManagementTableRowResponse))]
[JsonSerializable(typeof(List<CertificateManagementTableRowResponse>))]
[JsonSerializable(typeof(BulkDeleteCertificatesRequest))]
[JsonSerializable(typeof(BulkDeleteCertificatesResponse))]
[JsonSerializable(typeof(CertificateDownloadRequest))]
[JsonSerializable(typeof(CreateDomainRequest))]
[JsonSerializable(typeof(UpdateDomainRequest))]
[JsonSerializable(typeof(DNSProviderResponse))]
[JsonSerializable(typeof(List<DNSProviderResponse>))]
[JsonSerializable(typeof(CreateDNSRecordManagementRequest))]
[JsonSerializable(typeof(UpdateDNSRecordManagementRequest))]
[JsonSerializable(typeof(CreateDNSProviderManagementRequest))]
[JsonSerializable(typeof(UpdateDNSProviderManagementRequest))]
// Registrar provider management
[JsonSerializable(typeof(RegistrarProviderResponse))]
[JsonSerializable(typeof(List<RegistrarProviderResponse>))]
[JsonSerializable(typeof(CreateRegistrarProviderManagementRequest))]
[JsonSerializable(typeof(UpdateRegistrarProviderManagementRequest))]
[JsonSerializable(typeof(TestRegistrarProviderRequest))]
[JsonSerializable(typeof(CreateRegistrarProviderRequest))]
[JsonSerializable(typeof(UpdateRegistrarProviderRequest))]
[JsonSerializable(typeof(CreateDNSProviderRequest))]
[JsonSerializable(typeof(UpdateDNSProviderRequest))]
[JsonSerializable(typeof(CreateCertificateRequest))]
[JsonSerializable(typeof(UpdateCertificateRequest))]
[JsonSerializable(typeof(CertificateTaskNamesPayload))]
[JsonSerializable(typeof(CertificateTaskDNSNamePayload))]
[JsonSerializable(typeof(CertificateTaskRenewResultPayload))]
[JsonSerializable(typeof(CertificateTaskAutoRenewPayload))]
[JsonSerializable(typeof(AcmeDNS01HookRequest))]
// Structured API error body
[JsonSerializable(typeof(ApiErrorResponse))]
[JsonSerializable(typeof(List<string>))]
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
[JsonSerializable(typeof(DNSRecordResponse))]
[JsonSerializable(typeof(DNSRecordResponse[]))]
[JsonSerializable(typeof(List<DNSRecordResponse>))]
[JsonSerializable(typeof(DNSRecordProviderObservationResponse))]
[JsonSerializable(typeof(DNSRecordProviderObservationResponse[]))]
[JsonSerializable(typeof(DNSProviderComparisonProviderResponse))]
[JsonSerializable(typeof(DNSProviderComparisonProviderResponse[]))]
[JsonSerializable(typeof(AlreLio.DNS.Sync.ZoneDriftReportResponse))]
[JsonSerializable(typeof(AlreLio.DNS.Sync.DNSSyncApplyListItemDto))]
[JsonSerializable(typeof(AlreLio.DNS.Sync.DNSSyncApplyListItemDto[]))]
[JsonSerializable(typeof(List<AlreLio.DNS.Sync.DNSSyncApplyListItemDto>))]
[JsonSerializable(typeof(AlreLio.DNS.Sync.DNSSyncApplyDetailDto))]
[JsonSerializable(typeof(AlreLio.Hosting.StartupNotReadyResponse))]
[JsonSerializable(typeof(AlreLio.Hosting.HealthReadyResponse))]
// Enrollment and install commands
[JsonSerializable(typeof(EnrollmentTokenResponse))]
[JsonSerializable(typeof(EnrollmentSetupRequest))]
[JsonSerializable(typeof(EnrollmentSetupResponse))]
[JsonSerializable(typeof(EnrollmentCommandsResponse))]
[JsonSerializable(typeof(EnrollmentCommandStepResponse))]
[JsonSerializable(typeof(InstallPlaybookItemResponse))]
[JsonSerializable(typeof(InstallPlaybooksResponse))]
[JsonSerializable(typeof(CreateCertificatePolicyGrantRequest))]
[JsonSerializable(typeof(AgentListItemResponse))]
[JsonSerializable(typeof(List<AgentListItemResponse>))]
[JsonSerializable(typeof(AgentResponse))]
[JsonSerializable(typeof(BulkDeleteAgentsRequest))]
[JsonSerializable(typeof(BulkDeleteAgentsResponse))]
[JsonSerializable(typeof(CertificateRequestListItemResponse))]
[JsonSerializable(typeof(List<CertificateRequestListItemResponse>))]
[JsonSerializable(typeof(CertificateRequestDetailResponse))]
[JsonSerializable(typeof(CertificateRequestCsrKeyResponse))]
[JsonSerializable(typeof(CertificateSubjectDetailResponse))]
[JsonSerializable(typeof(CertificateVersionInfoResponse))]
[JsonSerializable(typeof(CertificateVersionManagementResponse))]
[JsonSerializable(typeof(CertificateVersionDetailResponse))]
[JsonSerializable(typeof(TaskLogLineResponse))]
[JsonSerializable(typeof(TaskLogStreamStatusResponse))]
// Cloud hosts (agent call-home JSON).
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
