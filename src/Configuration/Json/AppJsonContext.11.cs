/*
 * Declares a System.Text.Json source-generated serializer context, so that JSON metadata for
 * configuration models, API request and response shapes, task payloads and DNS sync results is
 * built at compile time instead of by runtime reflection. Each JsonSerializable attribute makes
 * the generator emit type info for that root type, which callers reach through members of the
 * generated Default instance. Types reachable through a listed type's properties are generated
 * along with it. A type passed to the serializer directly as a root needs its own entry. List<T>
 * and T[] are distinct shapes, which is why several types are registered in more than one form.
 */
using AlreLio.Api.Endpoints.Management;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Requests;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlreLio.Configuration.Json
{
    // The camel-case policy applies to every type in this context. For example, a property named
    // ExpiresAt is written as "expiresAt", and reading expects that same spelling unless the
    // options allow case-insensitive matching. A new request or response type should be added to
    // this list before it is serialized through the context. Without it, the context has no
    // metadata for the type, and the call fails at runtime rather than at compile time. The order
    // of the attributes and the comment groups around them do not affect what is generated.
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    // ------------------------------------------------------------
    // Domain / DNS
    // ------------------------------------------------------------
    [JsonSerializable(typeof(AlreLio.Shared.Configuration.AppConfig))]
    [JsonSerializable(typeof(AlreLio.Shared.Configuration.ManagedDNSDomain))]
    [JsonSerializable(typeof(AlreLio.Shared.Configuration.ManagedCertificate))]
    [JsonSerializable(typeof(AlreLio.Shared.Configuration.EffectiveTlsCertificate))]
    [JsonSerializable(typeof(List<AlreLio.Shared.Configuration.ManagedDNSDomain>))]
    [JsonSerializable(typeof(AlreLio.Shared.Configuration.CertificatesConfig))]
    [JsonSerializable(typeof(AlreLio.Shared.Configuration.WebServerConfig))]

    // ------------------------------------------------------------
    // Authentication
    // ------------------------------------------------------------
    [JsonSerializable(typeof(LoginRequest))]
    [JsonSerializable(typeof(LoginResponse))]

    // ------------------------------------------------------------
    // Domains
    // ------------------------------------------------------------
    [JsonSerializable(typeof(DomainResponse))]
    [JsonSerializable(typeof(List<DomainResponse>))]
    [JsonSerializable(typeof(DNSZoneResponse))]
    [JsonSerializable(typeof(List<DNSZoneResponse>))]

    // ------------------------------------------------------------
    // Certificates
    // ------------------------------------------------------------
    [JsonSerializable(typeof(CertificateConfigResponse))]
    [JsonSerializable(typeof(List<CertificateConfigResponse>))]
    [JsonSerializable(typeof(CertificateListItemResponse))]
    [JsonSerializable(typeof(List<CertificateListItemResponse>))]
    [JsonSerializable(typeof(CertificateManagementTableRowResponse))]
    [JsonSerializable(typeof(List<CertificateManagementTableRowResponse>))]
    [JsonSerializable(typeof(BulkDeleteCertificatesRequest))]
    [JsonSerializable(typeof(BulkDeleteCertificatesResponse))]
    [JsonSerializable(typeof(CertificateDownloadRequest))]

    // ------------------------------------------------------------
    // Providers and request DTOs
    // ------------------------------------------------------------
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
    // ------------------------------------------------------------
    // Licensing
    // ------------------------------------------------------------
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
    // ------------------------------------------------------------
    // Inventory (DNS records)
    // ------------------------------------------------------------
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
    // ------------------------------------------------------------
    // Health / startup readiness (alrelio)
    // ------------------------------------------------------------
    [JsonSerializable(typeof(AlreLio.Hosting.StartupNotReadyResponse))]
    [JsonSerializable(typeof(AlreLio.Hosting.HealthReadyResponse))]

    // ------------------------------------------------------------
    // Agents / enrollment
    // ------------------------------------------------------------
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
    [JsonSerializable(typeof(CertificateCatalogueSnapshotResponse))]
    [JsonSerializable(typeof(CertificateLatestIssuedSummaryResponse))]
    [JsonSerializable(typeof(CertificateDetailResponse))]
    [JsonSerializable(typeof(CertificateVersionInfoResponse))]
    [JsonSerializable(typeof(CertificateVersionManagementResponse))]
    [JsonSerializable(typeof(CertificateVersionDetailResponse))]
    [JsonSerializable(typeof(TaskLogLineResponse))]
    [JsonSerializable(typeof(TaskLogStreamStatusResponse))]
    // ------------------------------------------------------------
    // Cloud host inventory
    // ------------------------------------------------------------
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.CreateCloudHostRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.CloudHostResponse))]
    [JsonSerializable(typeof(List<AlreLio.Shared.Api.Cloud.CloudHostResponse>))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.AgentCloudStatusResponse))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.ClaimCloudHostProvisionRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.ClaimCloudHostProvisionResponse))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.ReportCloudHostProvisionRequest))]
    [JsonSerializable(typeof(global::AlreLio.Shared.Persistence.Cloud.CloudHostProvisionStatus))]
    public partial class AppJsonContext : JsonSerializerContext
    {
    }
}
