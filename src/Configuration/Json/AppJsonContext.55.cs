/*
 * Declares one compile-time System.Text.Json serializer context covering the application's
 * configuration, certificate, DNS, management API, task payload, health and cloud host types. The
 * JSON source generator reads the attributes on the partial class and writes its remaining
 * members. Each listed root type gets a typed JsonTypeInfo accessor that callers can pass to
 * JsonSerializer, so serialization does not rely on runtime reflection. All covered types share
 * the same source generation options, so configuration, API bodies and task payloads follow one
 * property naming scheme.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AlreLio.Api.Endpoints.Management;
using AlreLio.DNS.Sync;
using AlreLio.Hosting;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Configuration.Json
{
    // The camel-case policy rewrites each C# property name when writing and matches it when
    // reading, so a property named DomainName would appear as domainName in JSON. Renaming a
    // property therefore changes its JSON key, and JSON written under the old key no longer binds
    // to it. Each top-level collection shape, such as List<T> or T[], is listed separately because
    // each closed type gets its own generated metadata and accessor on the context. A new type
    // serialized at the top level needs its own attribute here.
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
    [JsonSerializable(typeof(CreateDomainRequest))]
    [JsonSerializable(typeof(UpdateDomainRequest))]
    // DNS Provider Management DTOs
    [JsonSerializable(typeof(DNSProviderResponse))]
    [JsonSerializable(typeof(List<DNSProviderResponse>))]
    [JsonSerializable(typeof(CreateDNSRecordManagementRequest))]
    [JsonSerializable(typeof(UpdateDNSRecordManagementRequest))]
    [JsonSerializable(typeof(CreateDNSProviderManagementRequest))]
    [JsonSerializable(typeof(UpdateDNSProviderManagementRequest))]
    // Registrar Provider Management DTOs
    [JsonSerializable(typeof(RegistrarProviderResponse))]
    [JsonSerializable(typeof(List<RegistrarProviderResponse>))]
    [JsonSerializable(typeof(CreateRegistrarProviderManagementRequest))]
    [JsonSerializable(typeof(UpdateRegistrarProviderManagementRequest))]
    [JsonSerializable(typeof(TestRegistrarProviderRequest))]
    [JsonSerializable(typeof(CreateRegistrarProviderRequest))]
    [JsonSerializable(typeof(UpdateRegistrarProviderRequest))]
    // DNS Provider Request DTOs
    [JsonSerializable(typeof(CreateDNSProviderRequest))]
    [JsonSerializable(typeof(UpdateDNSProviderRequest))]
    // Certificate Request DTOs
    [JsonSerializable(typeof(CreateCertificateRequest))]
    [JsonSerializable(typeof(UpdateCertificateRequest))]
    // Task payloads
    [JsonSerializable(typeof(CertificateTaskNamesPayload))]
    [JsonSerializable(typeof(CertificateTaskDNSNamePayload))]
    [JsonSerializable(typeof(CertificateTaskRenewResultPayload))]
    [JsonSerializable(typeof(CertificateTaskAutoRenewPayload))]
    [JsonSerializable(typeof(AcmeDNS01HookRequest))]
    // Error DTOs
    [JsonSerializable(typeof(ApiErrorResponse))]
    [JsonSerializable(typeof(List<string>))]
    // Aurora licensing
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
    // DNS management records, provider comparison, and zone drift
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
    // Health
    [JsonSerializable(typeof(StartupNotReadyResponse))]
    [JsonSerializable(typeof(HealthReadyResponse))]
    // Enrollment and agent management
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
    // Certificate request management
    [JsonSerializable(typeof(CertificateRequestListItemResponse))]
    [JsonSerializable(typeof(List<CertificateRequestListItemResponse>))]
    [JsonSerializable(typeof(CertificateRequestDetailResponse))]
    [JsonSerializable(typeof(CertificateRequestCsrKeyResponse))]
    [JsonSerializable(typeof(CertificateSubjectDetailResponse))]
    // Certificate catalogue
    [JsonSerializable(typeof(CertificateCatalogueSnapshotResponse))]
    [JsonSerializable(typeof(CertificateLatestIssuedSummaryResponse))]
    [JsonSerializable(typeof(CertificateDetailResponse))]
    [JsonSerializable(typeof(CertificateVersionInfoResponse))]
    [JsonSerializable(typeof(CertificateVersionManagementResponse))]
    [JsonSerializable(typeof(CertificateVersionDetailResponse))]
    // Task log stream
    [JsonSerializable(typeof(TaskLogLineResponse))]
    [JsonSerializable(typeof(TaskLogStreamStatusResponse))]
    // Cloud host requests
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.CreateCloudHostRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.CloudHostResponse))]
    [JsonSerializable(typeof(List<AlreLio.Shared.Api.Cloud.CloudHostResponse>))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.AgentCloudStatusResponse))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.ClaimCloudHostProvisionRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.ClaimCloudHostProvisionResponse))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.ReportCloudHostProvisionRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Persistence.Cloud.CloudHostProvisionStatus))]
    public partial class AppJsonContext : JsonSerializerContext
    {
    }
}
