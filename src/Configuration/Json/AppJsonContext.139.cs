/*
 * Declares a System.Text.Json source-generated serializer context. Its attributes list the
 * configuration, request, response and task payload types the application reads or writes as JSON.
 * The generator then emits serialization metadata for each of them at build time instead of
 * relying on runtime reflection. Callers pass AppJsonContext.Default, or one of its generated
 * per-type properties, to JsonSerializer. A type not listed here has no metadata in this context
 * and is not supported by it. The Persistence and Shared aliases keep identically named types from
 * different namespaces apart in the typeof expressions.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AlreLio.Api.Endpoints.Management;
using AlreLio.DNS.Sync;
using AlreLio.Shared.Persistence.Cloud;
using AlreLio.Shared.Api.Cloud;
using Persistence = AlreLio.Shared.Persistence;
using Shared = AlreLio.Shared;

namespace AlreLio.Configuration.Json
{
    // The camelCase policy applies to every listed type in both directions. For example, a
    // property named DisplayName is written and expected as displayName, unless that property
    // carries its own JsonPropertyName attribute. Each collection shape is registered separately
    // because List<T> and T[] are distinct types to the generator, so DNSRecordResponse[] and
    // List<DNSRecordResponse> each need their own entry. The class body stays empty and partial
    // because the source generator supplies its members in a companion part.
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(Shared.Configuration.AppConfig))]
    [JsonSerializable(typeof(Shared.Configuration.ManagedDNSDomain))]
    [JsonSerializable(typeof(Shared.Configuration.ManagedCertificate))]
    [JsonSerializable(typeof(Shared.Configuration.EffectiveTlsCertificate))]
    [JsonSerializable(typeof(List<Shared.Configuration.ManagedDNSDomain>))]
    [JsonSerializable(typeof(Shared.Configuration.CertificatesConfig))]
    [JsonSerializable(typeof(Shared.Configuration.WebServerConfig))]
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
    [JsonSerializable(typeof(Persistence.Requests.CreateDomainRequest))]
    [JsonSerializable(typeof(Persistence.Requests.UpdateDomainRequest))]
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
    [JsonSerializable(typeof(Persistence.Requests.CreateRegistrarProviderRequest))]
    [JsonSerializable(typeof(Persistence.Requests.UpdateRegistrarProviderRequest))]
    [JsonSerializable(typeof(Persistence.Requests.CreateDNSProviderRequest))]
    [JsonSerializable(typeof(Persistence.Requests.UpdateDNSProviderRequest))]
    [JsonSerializable(typeof(Persistence.Requests.CreateCertificateRequest))]
    [JsonSerializable(typeof(Persistence.Requests.UpdateCertificateRequest))]
    // Task service API request bodies and response payloads.
    [JsonSerializable(typeof(CertificateTaskNamesPayload))]
    [JsonSerializable(typeof(CertificateTaskDNSNamePayload))]
    [JsonSerializable(typeof(CertificateTaskRenewResultPayload))]
    [JsonSerializable(typeof(CertificateTaskAutoRenewPayload))]
    [JsonSerializable(typeof(Persistence.Certificate.AcmeDNS01HookRequest))]
    [JsonSerializable(typeof(Shared.Api.ApiErrorResponse))]

    // Licensing API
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

    // DNS admin API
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
    [JsonSerializable(typeof(Hosting.StartupNotReadyResponse))]
    [JsonSerializable(typeof(Hosting.HealthReadyResponse))]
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

    // v2 issuance management JSON DTOs.
    [JsonSerializable(typeof(CertificateRequestListItemResponse))]
    [JsonSerializable(typeof(List<CertificateRequestListItemResponse>))]
    [JsonSerializable(typeof(CertificateRequestDetailResponse))]
    [JsonSerializable(typeof(CertificateRequestCsrKeyResponse))]
    [JsonSerializable(typeof(CertificateSubjectDetailResponse))]
    [JsonSerializable(typeof(CertificateCatalogueSnapshotResponse))]

    // v2 issued certificate management JSON DTOs.
    [JsonSerializable(typeof(CertificateLatestIssuedSummaryResponse))]
    [JsonSerializable(typeof(CertificateDetailResponse))]
    [JsonSerializable(typeof(CertificateVersionInfoResponse))]
    [JsonSerializable(typeof(CertificateVersionManagementResponse))]
    [JsonSerializable(typeof(CertificateVersionDetailResponse))]
    [JsonSerializable(typeof(TaskLogLineResponse))]
    [JsonSerializable(typeof(TaskLogStreamStatusResponse))]

    [JsonSerializable(typeof(CloudHostResponse))]
    [JsonSerializable(typeof(List<CloudHostResponse>))]
    [JsonSerializable(typeof(AgentCloudStatusResponse))]
    [JsonSerializable(typeof(CreateCloudHostRequest))]
    [JsonSerializable(typeof(ClaimCloudHostProvisionRequest))]
    [JsonSerializable(typeof(ClaimCloudHostProvisionResponse))]
    [JsonSerializable(typeof(ReportCloudHostProvisionRequest))]
    [JsonSerializable(typeof(CloudHostProvisionStatus))]
    public partial class AppJsonContext : JsonSerializerContext
    {
    }
}
