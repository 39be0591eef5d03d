/*
 * Registers a fixed set of configuration, API, persistence, licensing, DNS, hosting, enrollment,
 * certificate and cloud types with the System.Text.Json source generator. The generator fills in
 * the empty partial class, adding JSON read and write metadata at compile time for each listed
 * type. Callers can then pass this context, or one of its generated type-info properties, to
 * JsonSerializer instead of relying on runtime reflection. Each collection shape is a separate
 * closed type with its own metadata, so List<DomainResponse>, DNSRecordResponse[] and
 * List<DNSRecordResponse> each need their own entry. A new payload type, or a new List or array of
 * an existing one, gets no metadata until it is added here.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AlreLio.Api.Endpoints.Management;
using AlreLio.DNS.Sync;
using AlreLio.Hosting;
using AlreLio.Shared.Api;
using AlreLio.Shared.Api.Cloud;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Cloud;
using AlreLio.Shared.Persistence.Requests;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Configuration.Json
{
	// This option and all the JsonSerializable attributes below apply to AppJsonContext, even with
	// blank and comment lines between them. The camel-case policy covers every listed type: a
	// property named DisplayName is written as "displayName", and on read only that key binds to
	// it. Name matching is case-sensitive unless the caller's options enable case-insensitive
	// matching, so JSON that uses "DisplayName" would leave the property unset. A JsonPropertyName
	// attribute on a property takes precedence over this policy for that property.
	[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]

	// Shared/configuration records.
	[JsonSerializable(typeof(AppConfig))]
	[JsonSerializable(typeof(ManagedDNSDomain))]
	[JsonSerializable(typeof(ManagedCertificate))]
	[JsonSerializable(typeof(EffectiveTlsCertificate))]
	[JsonSerializable(typeof(List<ManagedDNSDomain>))]
	[JsonSerializable(typeof(CertificatesConfig))]
	[JsonSerializable(typeof(WebServerConfig))]

	// Model classes.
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

	// Persistence requests.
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

	// Shared API.
	[JsonSerializable(typeof(ApiErrorResponse))]
	[JsonSerializable(typeof(List<string>))]

	// Licensing.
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

	// DNS management and drift.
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

	// Hosting/health.
	[JsonSerializable(typeof(StartupNotReadyResponse))]
	[JsonSerializable(typeof(HealthReadyResponse))]

	// Enrollment.
	[JsonSerializable(typeof(EnrollmentTokenResponse))]
	[JsonSerializable(typeof(EnrollmentSetupRequest))]
	[JsonSerializable(typeof(EnrollmentSetupResponse))]
	[JsonSerializable(typeof(EnrollmentCommandsResponse))]
	[JsonSerializable(typeof(EnrollmentCommandStepResponse))]
	[JsonSerializable(typeof(InstallPlaybookItemResponse))]
	[JsonSerializable(typeof(InstallPlaybooksResponse))]

	// Certificate management.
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

	// Cloud.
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
}
