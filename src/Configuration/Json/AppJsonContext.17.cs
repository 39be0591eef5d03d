/*
 * Declares the System.Text.Json source-generation context for the app's configuration, management
 * API, DNS, certificate, licensing, agent and cloud-host models. Each JsonSerializable attribute
 * tells the source generator to emit serialization metadata for that type at compile time, so
 * serialization does not have to reflect over these types at run time. The class is partial and
 * empty because the generator writes its body, including one typed metadata property per
 * registered type. A caller passes that metadata, or the context itself, to JsonSerializer, and
 * the camel-case policy below then applies to every type handled through it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AlreLio.Api.Endpoints.Management;
using AlreLio.Certificate;
using AlreLio.Acme;
using AlreLio.DNS;
using AlreLio.DNS.Records;
using AlreLio.DNS.Sync;
using AlreLio.Hosting;
using AlreLio.Licensing;
using AlreLio.Shared.Api;
using AlreLio.Shared.Api.Cloud;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Certificates;
using AlreLio.Shared.Clients;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Cloud;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Certificates;
using AlreLio.Shared.Persistence.Entities;
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Configuration.Json
{
    // The generator also builds metadata for types reached through the properties of a listed
    // type, so nested types do not all need their own entry. A type that is serialized directly,
    // as the top-level value, does need one. Each collection shape is a separate type with its own
    // entry: a handler returning DNSRecordResponse[] uses different metadata from one returning
    // List<DNSRecordResponse>, so both are listed even though the element type already is. Fully
    // qualified names tie an entry to one namespace no matter which other namespaces the using
    // directives import. The camel-case policy turns a property such as CertificateId into
    // "certificateId" in both writing and reading.
    [JsonSerializable(typeof(AppConfig))]
    [JsonSerializable(typeof(ManagedDNSDomain))]
    [JsonSerializable(typeof(ManagedCertificate))]
    [JsonSerializable(typeof(EffectiveTlsCertificate))]
    [JsonSerializable(typeof(List<ManagedDNSDomain>))]
    [JsonSerializable(typeof(CertificatesConfig))]
    [JsonSerializable(typeof(WebServerConfig))]
    // Management API request/response models
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LoginRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LoginResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DomainResponse))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.DomainResponse>))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSZoneResponse))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.DNSZoneResponse>))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateConfigResponse))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.CertificateConfigResponse>))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateListItemResponse))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.CertificateListItemResponse>))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateManagementTableRowResponse))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.CertificateManagementTableRowResponse>))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.BulkDeleteCertificatesRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.BulkDeleteCertificatesResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateDownloadRequest))]
    [JsonSerializable(typeof(CreateDomainRequest))]
    [JsonSerializable(typeof(UpdateDomainRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSProviderResponse))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.DNSProviderResponse>))]
    // DNS record, DNS provider and registrar provider management API
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CreateDNSRecordManagementRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.UpdateDNSRecordManagementRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CreateDNSProviderManagementRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.UpdateDNSProviderManagementRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.RegistrarProviderResponse))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.RegistrarProviderResponse>))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CreateRegistrarProviderManagementRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.UpdateRegistrarProviderManagementRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.TestRegistrarProviderRequest))]
    [JsonSerializable(typeof(CreateRegistrarProviderRequest))]
    [JsonSerializable(typeof(UpdateRegistrarProviderRequest))]
    [JsonSerializable(typeof(CreateDNSProviderRequest))]
    [JsonSerializable(typeof(UpdateDNSProviderRequest))]
    [JsonSerializable(typeof(CreateCertificateRequest))]
    [JsonSerializable(typeof(UpdateCertificateRequest))]
    // Certificate task management API task metadata payloads
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateTaskNamesPayload))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateTaskDNSNamePayload))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateTaskRenewResultPayload))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateTaskAutoRenewPayload))]
    [JsonSerializable(typeof(AlreLio.Shared.Persistence.Certificate.AcmeDNS01HookRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.ApiErrorResponse))]
    [JsonSerializable(typeof(List<string>))]
    // Licensing status read model (Management API)
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingStatusResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingEnabledFeatures))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingProductAlertsResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingProductAlertResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingServerValidationResponse))]
    // Licensing task management API task metadata payloads
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingRevalidateTaskPayload))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingRevalidateProductSummary))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingRevalidateProductSummary[]))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.LicensingRevalidateProductSummary>))]

    // Licensing bindings management API
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingBindingListItemResponse))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.LicensingBindingListItemResponse>))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSRecordResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSRecordResponse[]))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.DNSRecordResponse>))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSRecordProviderObservationResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSRecordProviderObservationResponse[]))]
    // DNS provider-to-provider comparison (Management API)
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSProviderComparisonProviderResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSProviderComparisonProviderResponse[]))]
    [JsonSerializable(typeof(ZoneDriftReportResponse))]
    // DNS sync apply API responses
    [JsonSerializable(typeof(DNSSyncApplyListItemDto))]
    [JsonSerializable(typeof(DNSSyncApplyListItemDto[]))]
    [JsonSerializable(typeof(List<DNSSyncApplyListItemDto>))]
    [JsonSerializable(typeof(DNSSyncApplyDetailDto))]
    // Host readiness
    [JsonSerializable(typeof(StartupNotReadyResponse))]
    [JsonSerializable(typeof(HealthReadyResponse))]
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
    [JsonSerializable(typeof(CreateCloudHostRequest))]
    [JsonSerializable(typeof(CloudHostResponse))]
    [JsonSerializable(typeof(List<CloudHostResponse>))]
    [JsonSerializable(typeof(AgentCloudStatusResponse))]
    [JsonSerializable(typeof(ClaimCloudHostProvisionRequest))]
    [JsonSerializable(typeof(ClaimCloudHostProvisionResponse))]
    [JsonSerializable(typeof(ReportCloudHostProvisionRequest))]
    [JsonSerializable(typeof(CloudHostProvisionStatus))]
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    public partial class AppJsonContext : JsonSerializerContext
    {
    }
}
