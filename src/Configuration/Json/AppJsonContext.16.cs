/*
 * Declares the compile-time System.Text.Json serialization context for the application's
 * configuration, management API, persistence, licensing, DNS sync, enrollment and cloud host
 * payloads. The JSON source generator reads the attributes on the partial class and emits its
 * other half, which holds the metadata the serializer uses instead of runtime reflection. When
 * this context is passed to JsonSerializer, each type serialized or deserialized as a root value
 * must appear in the list below, including each closed generic or array form. Types reached only
 * as properties of a listed type get their metadata generated along with their owner.
 */
using AlreLio.Api.Endpoints.Management;
using AlreLio.Hosting;
using AlreLio.Shared.Api;
using AlreLio.Shared.Api.Cloud;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Cloud;
using AlreLio.Shared.Persistence.Requests;
using AlreLio.DNS.Sync;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace AlreLio.Configuration.Json;

// The camelCase policy lowercases the leading capitals of each C# property name up to the next
// word, so a property named DNSName is written and read as dnsName. A JsonPropertyName attribute
// on a property overrides this. No case-insensitive option is set, so incoming JSON must use those
// exact camelCase names to bind. A List<T> and a T[] with the same element type are separate root
// types, so several DTOs are registered two or three times. Removing an entry makes serializing
// that exact type through this context fail at runtime, not at compile time.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Shared.Configuration.AppConfig))]
[JsonSerializable(typeof(Shared.Configuration.ManagedDNSDomain))]
[JsonSerializable(typeof(Shared.Configuration.ManagedCertificate))]
[JsonSerializable(typeof(Shared.Configuration.EffectiveTlsCertificate))]
[JsonSerializable(typeof(List<Shared.Configuration.ManagedDNSDomain>))]
[JsonSerializable(typeof(Shared.Configuration.CertificatesConfig))]
[JsonSerializable(typeof(Shared.Configuration.WebServerConfig))]
// Management API Request/Response DTOs
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(LoginResponse))]
// Management API Endpoints
[JsonSerializable(typeof(DomainResponse))]
[JsonSerializable(typeof(List<DomainResponse>))]
[JsonSerializable(typeof(DNSZoneResponse))]
[JsonSerializable(typeof(List<DNSZoneResponse>))]
[JsonSerializable(typeof(CertificateConfigResponse))]
[JsonSerializable(typeof(List<CertificateConfigResponse>))]

// Certificates list + bulk delete (management API)
[JsonSerializable(typeof(CertificateListItemResponse))]
[JsonSerializable(typeof(List<CertificateListItemResponse>))]
[JsonSerializable(typeof(CertificateManagementTableRowResponse))]
[JsonSerializable(typeof(List<CertificateManagementTableRowResponse>))]

// Data Persistence Requests/Responses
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

// Licensing status / request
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

// Enrollment operator bootstrap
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

// Cloud hosts
[JsonSerializable(typeof(CreateCloudHostRequest))]
[JsonSerializable(typeof(CloudHostResponse))]
[JsonSerializable(typeof(List<CloudHostResponse>))]
[JsonSerializable(typeof(AgentCloudStatusResponse))]
[JsonSerializable(typeof(ClaimCloudHostProvisionRequest))]
[JsonSerializable(typeof(ClaimCloudHostProvisionResponse))]
[JsonSerializable(typeof(ReportCloudHostProvisionRequest))]
[JsonSerializable(typeof(CloudHostProvisionStatus))]
public partial class AppJsonContext : JsonSerializerContext;
