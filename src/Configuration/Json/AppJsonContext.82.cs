/*
 * Registers the configuration, persistence, API request and response, task payload and enrollment
 * types that the program converts to and from JSON with System.Text.Json source generation. The
 * class body is empty because, at compile time, the generator fills in the partial class with
 * serialization metadata for each type named in an attribute. Callers pass this context, or one of
 * its generated type-info properties, to JsonSerializer in place of reflection-based
 * serialization. Serializing a new DTO through this context means adding a JsonSerializable
 * attribute for it here. Element types, List<T> forms and array forms are listed separately, since
 * each listed type becomes its own root with its own generated metadata.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AlreLio.Api.Endpoints.Management;
using AlreLio.Hosting;
using AlreLio.DNS.Sync;
using AlreLio.Shared.Api;
using AlreLio.Shared.Api.Cloud;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Cloud;
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Configuration.Json;

// The camel-case policy applies to every type in this context in both directions, so a property
// named ExpiresAt is written as "expiresAt" and read back from "expiresAt". Name matching in
// System.Text.Json is case-sensitive unless other options say otherwise, so incoming JSON must use
// camel-cased names for its values to bind. An explicit JsonPropertyName attribute on a property
// overrides this policy for that one property. Changing the policy here renames the JSON keys of
// every registered type at once, including stored configuration and API payloads.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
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
[JsonSerializable(typeof(ZoneDriftReportResponse))]
[JsonSerializable(typeof(DNSSyncApplyListItemDto))]
[JsonSerializable(typeof(DNSSyncApplyListItemDto[]))]
[JsonSerializable(typeof(List<DNSSyncApplyListItemDto>))]
[JsonSerializable(typeof(DNSSyncApplyDetailDto))]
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
public partial class AppJsonContext : JsonSerializerContext
{
}
