/*
 * Declares a compile-time System.Text.Json serializer context that holds generated metadata for
 * the application's configuration objects, management API requests and responses, task payloads,
 * licensing, DNS sync, agent enrollment and cloud host types. The source generator reads the
 * attributes on the partial class and emits, at build time, the contract each listed type needs,
 * so serialization through this context does not discover properties by reflection. Code that
 * serializes or deserializes one of these shapes has to pass this context, or a type-info property
 * it generates, into the JsonSerializer calls. A type reached only as a property of a listed type
 * gets metadata through that parent. A root type that is not listed has no contract here, and
 * serializing it through this context fails at run time instead of falling back to reflection.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AlreLio.Api.Endpoints.Management;
using AlreLio.Hosting;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Configuration.Json;

// The camel-case policy sets the JSON name of every property in every listed type. A property
// named DomainName is written as domainName, and a leading run of capitals is lowered as a block,
// so DNSZone becomes dnsZone. Reading uses the same names, and these options do not turn on
// case-insensitive matching, so incoming JSON must use the camel-case spelling. List<T> and T[]
// are registered alongside some element types because each root type passed to the serializer
// needs its own entry. A new request or response type, or a new collection form of an existing
// one, must be added here before it can be sent or read through this context.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
// Configuration
[JsonSerializable(typeof(AppConfig))]
[JsonSerializable(typeof(ManagedDNSDomain))]
[JsonSerializable(typeof(ManagedCertificate))]
[JsonSerializable(typeof(EffectiveTlsCertificate))]
[JsonSerializable(typeof(List<ManagedDNSDomain>))]
[JsonSerializable(typeof(CertificatesConfig))]
[JsonSerializable(typeof(WebServerConfig))]
// Authentication
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(LoginResponse))]
// Domains
[JsonSerializable(typeof(DomainResponse))]
[JsonSerializable(typeof(List<DomainResponse>))]
// DNS zones
[JsonSerializable(typeof(DNSZoneResponse))]
[JsonSerializable(typeof(List<DNSZoneResponse>))]
// Certificates
[JsonSerializable(typeof(CertificateConfigResponse))]
[JsonSerializable(typeof(List<CertificateConfigResponse>))]
[JsonSerializable(typeof(CertificateListItemResponse))]
[JsonSerializable(typeof(List<CertificateListItemResponse>))]
[JsonSerializable(typeof(CertificateManagementTableRowResponse))]
[JsonSerializable(typeof(List<CertificateManagementTableRowResponse>))]
[JsonSerializable(typeof(BulkDeleteCertificatesRequest))]
[JsonSerializable(typeof(BulkDeleteCertificatesResponse))]
[JsonSerializable(typeof(CertificateDownloadRequest))]
// Domain CRUD
[JsonSerializable(typeof(AlreLio.Shared.Persistence.Requests.CreateDomainRequest))]
[JsonSerializable(typeof(AlreLio.Shared.Persistence.Requests.UpdateDomainRequest))]
// DNS providers
[JsonSerializable(typeof(DNSProviderResponse))]
[JsonSerializable(typeof(List<DNSProviderResponse>))]
[JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CreateDNSRecordManagementRequest))]
[JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.UpdateDNSRecordManagementRequest))]
[JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.CreateDNSProviderManagementRequest))]
[JsonSerializable(typeof(AlreLio.Api.Endpoints.Management.UpdateDNSProviderManagementRequest))]
// Registrar providers
[JsonSerializable(typeof(RegistrarProviderResponse))]
[JsonSerializable(typeof(List<RegistrarProviderResponse>))]
[JsonSerializable(typeof(CreateRegistrarProviderManagementRequest))]
[JsonSerializable(typeof(UpdateRegistrarProviderManagementRequest))]
[JsonSerializable(typeof(TestRegistrarProviderRequest))]
[JsonSerializable(typeof(CreateRegistrarProviderRequest))]
[JsonSerializable(typeof(UpdateRegistrarProviderRequest))]
[JsonSerializable(typeof(CreateDNSProviderRequest))]
[JsonSerializable(typeof(UpdateDNSProviderRequest))]
// Certificate request/artefact CRUD
[JsonSerializable(typeof(CreateCertificateRequest))]
[JsonSerializable(typeof(UpdateCertificateRequest))]
// Task step result payloads
[JsonSerializable(typeof(CertificateTaskNamesPayload))]
[JsonSerializable(typeof(CertificateTaskDNSNamePayload))]
[JsonSerializable(typeof(CertificateTaskRenewResultPayload))]
[JsonSerializable(typeof(CertificateTaskAutoRenewPayload))]
// External ACME-DNS01 challenge hook
[JsonSerializable(typeof(AcmeDNS01HookRequest))]
// Standard error envelopes
[JsonSerializable(typeof(AlreLio.Shared.Api.ApiErrorResponse))]
[JsonSerializable(typeof(List<string>))]
// Licensing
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
// DNS records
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
// Health / startup
[JsonSerializable(typeof(StartupNotReadyResponse))]
[JsonSerializable(typeof(HealthReadyResponse))]
// Agent enrollment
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
// Cloud host provisioning alrelio
[JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.CreateCloudHostRequest))]
[JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.CloudHostResponse))]
[JsonSerializable(typeof(List<AlreLio.Shared.Api.Cloud.CloudHostResponse>))]
[JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.AgentCloudStatusResponse))]
[JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.ClaimCloudHostProvisionRequest))]
[JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.ClaimCloudHostProvisionResponse))]
[JsonSerializable(typeof(AlreLio.Shared.Api.Cloud.ReportCloudHostProvisionRequest))]
[JsonSerializable(typeof(AlreLio.Shared.Persistence.Cloud.CloudHostProvisionStatus))]
public partial class AppJsonContext : JsonSerializerContext;
