using System.Collections.Generic;
using System.Text.Json.Serialization;
using AlreLio.Api.Endpoints.Management;
using AlreLio.DNS.Sync;
using AlreLio.Hosting;
using AlreLio.Shared.Api;
using AlreLio.Shared.Api.Cloud;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Cloud;
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Configuration.Json;

/// <summary>
/// Source-generated JSON context for AOT-compatible serialization.
/// This context is used in place of reflection-based serialization.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]

[JsonSerializable(typeof(AppConfig))]
[JsonSerializable(typeof(ManagedDNSDomain))]
[JsonSerializable(typeof(ManagedCertificate))]
[JsonSerializable(typeof(EffectiveTlsCertificate))]
[JsonSerializable(typeof(List<ManagedDNSDomain>))]
[JsonSerializable(typeof(CertificatesConfig))]
[JsonSerializable(typeof(WebServerConfig))]
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(LoginResponse))]
[JsonSerializable(typeof(DomainResponse))]
[JsonSerializable(typeof(List<DomainResponse>))]
[JsonSerializable(typeof(DNSZoneResponse))]
[JsonSerializable(typeof(List<DNSZoneResponse>))]
[JsonSerializable(typeof(CertificateConfigResponse))]
[JsonSerializable(typeof(List<CertificateConfigResponse>))]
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
// DNS Sync
[JsonSerializable(typeof(ZoneDriftReportResponse))]
[JsonSerializable(typeof(DNSSyncApplyListItemDto))]
[JsonSerializable(typeof(DNSSyncApplyListItemDto[]))]
[JsonSerializable(typeof(List<DNSSyncApplyListItemDto>))]
[JsonSerializable(typeof(DNSSyncApplyDetailDto))]
// Hosting
[JsonSerializable(typeof(StartupNotReadyResponse))]
[JsonSerializable(typeof(HealthReadyResponse))]
// Deployment enrollment
[JsonSerializable(typeof(EnrollmentTokenResponse))]
[JsonSerializable(typeof(EnrollmentSetupRequest))]
[JsonSerializable(typeof(EnrollmentSetupResponse))]
[JsonSerializable(typeof(EnrollmentCommandsResponse))]
[JsonSerializable(typeof(EnrollmentCommandStepResponse))]
[JsonSerializable(typeof(InstallPlaybookItemResponse))]
[JsonSerializable(typeof(InstallPlaybooksResponse))]
// Certificate policy grants
[JsonSerializable(typeof(CreateCertificatePolicyGrantRequest))]
// Agents
[JsonSerializable(typeof(AgentListItemResponse))]
[JsonSerializable(typeof(List<AgentListItemResponse>))]
[JsonSerializable(typeof(AgentResponse))]
[JsonSerializable(typeof(BulkDeleteAgentsRequest))]
[JsonSerializable(typeof(BulkDeleteAgentsResponse))]
// Certificate detail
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
// Cloud host management
[JsonSerializable(typeof(CreateCloudHostRequest))]
[JsonSerializable(typeof(CloudHostResponse))]
[JsonSerializable(typeof(List<CloudHostResponse>))]
[JsonSerializable(typeof(AgentCloudStatusResponse))]
// Cloud host provisioning
[JsonSerializable(typeof(ClaimCloudHostProvisionRequest))]
[JsonSerializable(typeof(ClaimCloudHostProvisionResponse))]
[JsonSerializable(typeof(ReportCloudHostProvisionRequest))]
[JsonSerializable(typeof(CloudHostProvisionStatus))]
public partial class AppJsonContext : JsonSerializerContext
{
}
