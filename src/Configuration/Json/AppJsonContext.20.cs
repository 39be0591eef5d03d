using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;


namespace AlreLio.Configuration.Json
{

    // Map the .NET PascalCase properties to camelCase keys.
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    
    // App shared configuration
    [JsonSerializable(typeof(AlreLio.Shared.Configuration.AppConfig))]
    [JsonSerializable(typeof(AlreLio.Shared.Configuration.ManagedDNSDomain))]
    [JsonSerializable(typeof(AlreLio.Shared.Configuration.ManagedCertificate))]
    [JsonSerializable(typeof(AlreLio.Shared.Configuration.EffectiveTlsCertificate))]
    [JsonSerializable(typeof(List<AlreLio.Shared.Configuration.ManagedDNSDomain>))]
    [JsonSerializable(typeof(AlreLio.Shared.Configuration.CertificatesConfig))]
    [JsonSerializable(typeof(AlreLio.Shared.Configuration.WebServerConfig))]

    // Management — login/session
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LoginRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LoginResponse))] 

    // Management — Domains
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DomainResponse))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.DomainResponse>))]

    // management - Domains - DNSZone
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




    [JsonSerializable(typeof(AlreLio.Shared.Persistence.Requests.CreateDomainRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Persistence.Requests.UpdateDomainRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSProviderResponse))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.DNSProviderResponse>))]

    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CreateDNSRecordManagementRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.UpdateDNSRecordManagementRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CreateDNSProviderManagementRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.UpdateDNSProviderManagementRequest))]

    // Management — Registrar providers
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.RegistrarProviderResponse))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.RegistrarProviderResponse>))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CreateRegistrarProviderManagementRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.UpdateRegistrarProviderManagementRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.TestRegistrarProviderRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Persistence.Requests.CreateRegistrarProviderRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Persistence.Requests.UpdateRegistrarProviderRequest))]


    // Management — DNS providers
    [JsonSerializable(typeof(AlreLio.Shared.Persistence.Requests.CreateDNSProviderRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Persistence.Requests.UpdateDNSProviderRequest))]

    // Management — Certificates
    [JsonSerializable(typeof(AlreLio.Shared.Persistence.Requests.CreateCertificateRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Persistence.Requests.UpdateCertificateRequest))]

    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateTaskNamesPayload))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateTaskDNSNamePayload))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateTaskRenewResultPayload))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateTaskAutoRenewPayload))]
    [JsonSerializable(typeof(AlreLio.Shared.Persistence.Certificate.AcmeDNS01HookRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.ApiErrorResponse))]

    // Management — Licensing (Aurora one-shot revalidate)
    [JsonSerializable(typeof(List<string>))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingStatusResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingEnabledFeatures))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingProductAlertsResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingProductAlertResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingServerValidationResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingRevalidateTaskPayload))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingRevalidateProductSummary))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingRevalidateProductSummary[]))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.LicensingRevalidateProductSummary>))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.LicensingBindingListItemResponse))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.LicensingBindingListItemResponse>))]


    // Management DNSProvider
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSRecordResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSRecordResponse[]))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.DNSRecordResponse>))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSRecordProviderObservationResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSRecordProviderObservationResponse[]))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSProviderComparisonProviderResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.DNSProviderComparisonProviderResponse[]))]

    [JsonSerializable(typeof(AlreLio.DNS.Sync.ZoneDriftReportResponse))]
    [JsonSerializable(typeof(AlreLio.DNS.Sync.DNSSyncApplyListItemDto))]
    [JsonSerializable(typeof(AlreLio.DNS.Sync.DNSSyncApplyListItemDto[]))]
    [JsonSerializable(typeof( List<AlreLio.DNS.Sync.DNSSyncApplyListItemDto>))]
    [JsonSerializable(typeof(AlreLio.DNS.Sync.DNSSyncApplyDetailDto))]


    // Hosting
    [JsonSerializable(typeof(AlreLio.Hosting.StartupNotReadyResponse))]
    [JsonSerializable(typeof(AlreLio.Hosting.HealthReadyResponse))]
    
    // Management — Enrollment
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.EnrollmentTokenResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.EnrollmentSetupRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.EnrollmentSetupResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.EnrollmentCommandsResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.EnrollmentCommandStepResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.InstallPlaybookItemResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.InstallPlaybooksResponse))]

    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CreateCertificatePolicyGrantRequest))]




    // Management — Agents
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.AgentListItemResponse))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.AgentListItemResponse>))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.AgentResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.BulkDeleteAgentsRequest))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.BulkDeleteAgentsResponse))]

    // Management — Certificates - Request
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateRequestListItemResponse))]
    [JsonSerializable(typeof(List<AlreLio.Api.Endpoints.Management.CertificateRequestListItemResponse>))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateRequestDetailResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateRequestCsrKeyResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateSubjectDetailResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateCatalogueSnapshotResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateLatestIssuedSummaryResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateDetailResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateVersionInfoResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateVersionManagementResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CertificateVersionDetailResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.TaskLogLineResponse))]
    [JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.TaskLogStreamStatusResponse))]

    // Cloud provisioning (operator API)
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.CreateCloudHostRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.CloudHostResponse))]
    [JsonSerializable(typeof(List<AlreLio.Shared.Api.Cloud.CloudHostResponse>))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.AgentCloudStatusResponse))]

    // Agent — cloud provisioning IPC
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.ClaimCloudHostProvisionRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.ClaimCloudHostProvisionResponse))]
    [JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.ReportCloudHostProvisionRequest))]
    [JsonSerializable(typeof(AlreLio.Shared.Persistence.Cloud.CloudHostProvisionStatus))]

    public partial class AppJsonContext
        : JsonSerializerContext
    {
    }
}
