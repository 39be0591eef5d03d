/*
 * Declares a compile-time System.Text.Json serializer context. It holds generated serialization
 * metadata for the application's configuration records, its persisted certificate and DNS types,
 * and the request and response payloads of the management, licensing, enrollment, task-log and
 * cloud-provisioning endpoints. The source generator writes the other half of the partial class,
 * so callers pass AppJsonContext.Default or one of its per-type properties instead of relying on
 * reflection. Metadata is created for each exact type. That is why List<T> and T[] forms are
 * listed next to their element types: serializing a List<DomainResponse> looks up that type
 * itself.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AlreLio.Api.Endpoints.Management;
using AlreLio.Hosting;
using AlreLio.Shared.Api.Cloud;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Cloud;
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Configuration.Json
{
    // These options apply to every type in this context, so a property named DomainName is written
    // and read as "domainName" unless the member has its own JsonPropertyName. No case-insensitive
    // matching is set here, so with these options alone a body sending "DomainName" leaves that
    // property at its default value. Any new DTO sent or received through this context needs its
    // own JsonSerializable entry below, and so does each collection shape of it that is serialized
    // at the top level. Otherwise the serializer finds no metadata for that type and fails at
    // runtime.
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(AppConfig))]
    [JsonSerializable(typeof(ManagedDNSDomain))]
    [JsonSerializable(typeof(ManagedCertificate))]
    [JsonSerializable(typeof(EffectiveTlsCertificate))]
    [JsonSerializable(typeof(List<ManagedDNSDomain>))]
    [JsonSerializable(typeof(CertificatesConfig))]
    [JsonSerializable(typeof(WebServerConfig))]
    // Management API DTOs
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
    // Domain and provider DTOs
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
    // Certificate DTOs
    [JsonSerializable(typeof(CreateCertificateRequest))]
    [JsonSerializable(typeof(UpdateCertificateRequest))]
    [JsonSerializable(typeof(CertificateTaskNamesPayload))]
    [JsonSerializable(typeof(CertificateTaskDNSNamePayload))]
    [JsonSerializable(typeof(CertificateTaskRenewResultPayload))]
    [JsonSerializable(typeof(CertificateTaskAutoRenewPayload))]
    // DNS-01 hook request
    [JsonSerializable(typeof(AcmeDNS01HookRequest))]
    // Error payloads
    [JsonSerializable(typeof(ApiErrorResponse))]
    [JsonSerializable(typeof(List<string>))]
    // Licensing endpoints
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
    // DNS records endpoints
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
    // Startup / health bootstrap
    [JsonSerializable(typeof(StartupNotReadyResponse))]
    [JsonSerializable(typeof(HealthReadyResponse))]
    // Enrollment endpoints
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.EnrollmentTokenResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.EnrollmentSetupRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.EnrollmentSetupResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.EnrollmentCommandsResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.EnrollmentCommandStepResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.InstallPlaybookItemResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.InstallPlaybooksResponse))]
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
    [JsonSerializable(typeof(CertificateCatalogueSnapshotResponse))]
    [JsonSerializable(typeof(CertificateLatestIssuedSummaryResponse))]
    [JsonSerializable(typeof(CertificateDetailResponse))]
    [JsonSerializable(typeof(CertificateVersionInfoResponse))]
    [JsonSerializable(typeof(CertificateVersionManagementResponse))]
    [JsonSerializable(typeof(CertificateVersionDetailResponse))]
    // Task stream & log DTOs
    [JsonSerializable(typeof(TaskLogLineResponse))]
    [JsonSerializable(typeof(TaskLogStreamStatusResponse))]
    // Cloud provisioning
    [JsonSerializable(typeof(CreateCloudHostRequest))]
    [JsonSerializable(typeof(CloudHostResponse))]
    [JsonSerializable(typeof(List<CloudHostResponse>))]
    [JsonSerializable(typeof(AgentCloudStatusResponse))]
    [JsonSerializable(typeof(ClaimCloudHostProvisionRequest))]
    [JsonSerializable(typeof(ClaimCloudHostProvisionResponse))]
    [JsonSerializable(typeof(ReportCloudHostProvisionRequest))]
    [JsonSerializable(typeof(CloudHostProvisionStatus))]
    public partial class AppJsonContext : JsonSerializerContext;
}
