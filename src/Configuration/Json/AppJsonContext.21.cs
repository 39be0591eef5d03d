/*
 * Provides System.Text.Json source-generated metadata and fast-path writers for two management
 * response types, as one part of a partial JsonSerializerContext. The serialize handler writes a
 * CertificateManagementTableRowResponse straight to a Utf8JsonWriter. It uses the context's
 * property-name fields and hands nullable value types to the matching type-info properties on the
 * same context. A separate table describes the 29 positional constructor parameters needed to
 * build that type when reading. For CertificateRequestCsrKeyResponse, a property caches the type
 * info it gets from Options.GetTypeInfo, and a factory builds the object metadata unless the
 * options supply a runtime custom converter.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using AlreLio.Api.Endpoints.Management;

namespace AlreLio.Configuration.Json;

/// <summary>
/// Source-generated JSON contexts for AOT-safe serialization and deserialization.
/// </summary>
public partial class AppJsonContext : JsonSerializerContext
{
	/// <summary>
	/// Writes one row object in a fixed property order, so the JSON key order always follows these
	/// calls and not any declaration order on the type.
	/// </summary>
	private void CertificateManagementTableRowResponseSerializeHandler(Utf8JsonWriter writer, CertificateManagementTableRowResponse? value)
	{
		// A null row produces a bare JSON null and returns before WriteStartObject, so no
		// unbalanced object is left open on the writer.
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}

		writer.WriteStartObject();
		writer.WritePropertyName(PropName_certificateId);
		// JsonSerializer.Serialize writes only a value, so the property name has to be written
		// first. Routing Guid? through the NullableGuid type info turns a missing id into JSON
		// null without a branch here.
		JsonSerializer.Serialize(writer, value.CertificateId, NullableGuid);
		writer.WritePropertyName(PropName_requestId);
		JsonSerializer.Serialize(writer, value.RequestId, NullableGuid);
		// For string members, WriteString emits the name and value in one call, and a null string
		// is written as a JSON null literal rather than being skipped.
		writer.WriteString(PropName_primaryDnsName, value.PrimaryDNSName);
		writer.WriteString(PropName_parentDomain, value.ParentDomain);
		writer.WriteString(PropName_email, value.Email);
		writer.WriteString(PropName_catalogueKeySource, value.CatalogueKeySource);
		writer.WritePropertyName(PropName_subjectAlternativeNames);
		// The array has no single-call writer, so the name is written separately and the value is
		// handed to StringArraySerializeHandler on this context.
		StringArraySerializeHandler(writer, value.SubjectAlternativeNames);
		writer.WritePropertyName(PropName_idCaProfile);
		JsonSerializer.Serialize(writer, value.IdCaProfile, NullableGuid);
		writer.WriteString(PropName_agentName, value.AgentName);
		writer.WriteString(PropName_certificateKeySource, value.CertificateKeySource);
		writer.WriteString(PropName_keyAlgorithm, value.KeyAlgorithm);
		writer.WriteString(PropName_commonName, value.CommonName);
		writer.WriteString(PropName_organization, value.Organization);
		writer.WritePropertyName(PropName_notAfterUtc);
		// Nullable DateTime values use the NullableDateTime type info, so a value of null becomes
		// JSON null and a set value is written in that converter's date format.
		JsonSerializer.Serialize(writer, value.NotAfterUtc, NullableDateTime);
		writer.WritePropertyName(PropName_issuedAtUtc);
		JsonSerializer.Serialize(writer, value.IssuedAtUtc, NullableDateTime);
		writer.WriteString(PropName_certificateThumbprintSha256, value.CertificateThumbprintSha256);
		writer.WriteString(PropName_csrPublicKeyThumbprintSha256, value.CsrPublicKeyThumbprintSha256);
		writer.WritePropertyName(PropName_daysUntilExpiry);
		// Int32? uses NullableInt32, so an unknown expiry is written as null rather than 0.
		JsonSerializer.Serialize(writer, value.DaysUntilExpiry, NullableInt32);
		writer.WritePropertyName(PropName_isExpiringSoon);
		// bool? goes through NullableBoolean, which keeps three states (true, false, null) for the
		// expiring-soon flag.
		JsonSerializer.Serialize(writer, value.IsExpiringSoon, NullableBoolean);
		// Plain bool members have no null case and are written directly, always as true or false.
		writer.WriteBoolean(PropName_isExpired, value.IsExpired);
		writer.WriteBoolean(PropName_serverRetainsPrivateKey, value.ServerRetainsPrivateKey);
		writer.WriteString(PropName_caStatusKind, value.CaStatusKind);
		writer.WritePropertyName(PropName_caLastCheckedAtUtc);
		JsonSerializer.Serialize(writer, value.CaLastCheckedAtUtc, NullableDateTime);
		writer.WriteString(PropName_operationalStatusKind, value.OperationalStatusKind);
		writer.WritePropertyName(PropName_idSuccessorCertificate);
		JsonSerializer.Serialize(writer, value.IdSuccessorCertificate, NullableGuid);
		writer.WriteString(PropName_successorKind, value.SuccessorKind);
		writer.WritePropertyName(PropName_idPredecessorCertificate);
		JsonSerializer.Serialize(writer, value.IdPredecessorCertificate, NullableGuid);
		writer.WritePropertyName(PropName_scheduledRevokeAtUtc);
		JsonSerializer.Serialize(writer, value.ScheduledRevokeAtUtc, NullableDateTime);
		writer.WritePropertyName(PropName_rekeyStartedAtUtc);
		JsonSerializer.Serialize(writer, value.RekeyStartedAtUtc, NullableDateTime);
		// Closes the object opened above. Each property call between the two must leave the writer
		// at a value boundary, or this call fails.
		writer.WriteEndObject();
	}

	/// <summary>
	/// Builds parameter metadata for the record-style constructor in positional order. Each
	/// Position must equal the argument index of the real constructor, so that a value read for,
	/// say, "NotAfterUtc" lands at index 13. None of the parameters declares a default value, and
	/// IsNullable records the nullability annotation of each one.
	/// </summary>
	private static JsonParameterInfoValues[] CertificateManagementTableRowResponseCtorParamInit() => new JsonParameterInfoValues[]
	{
		new()
		{
			// Names are the constructor parameter names exactly as declared, including the "DNS"
			// casing, and not the camel-case JSON names written by the handler above.
			Name = "CertificateId",
			ParameterType = typeof(global::System.Guid?),
			Position = 0,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "RequestId",
			ParameterType = typeof(global::System.Guid?),
			Position = 1,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "PrimaryDNSName",
			ParameterType = typeof(string),
			Position = 2,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = false
		},
		new()
		{
			Name = "ParentDomain",
			ParameterType = typeof(string),
			Position = 3,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = false
		},
		new()
		{
			Name = "Email",
			ParameterType = typeof(string),
			Position = 4,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "CatalogueKeySource",
			ParameterType = typeof(string),
			Position = 5,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = false
		},
		new()
		{
			Name = "SubjectAlternativeNames",
			ParameterType = typeof(string[]),
			Position = 6,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = false
		},
		new()
		{
			Name = "IdCaProfile",
			ParameterType = typeof(global::System.Guid?),
			Position = 7,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "AgentName",
			ParameterType = typeof(string),
			Position = 8,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "CertificateKeySource",
			ParameterType = typeof(string),
			Position = 9,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "KeyAlgorithm",
			ParameterType = typeof(string),
			Position = 10,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "CommonName",
			ParameterType = typeof(string),
			Position = 11,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "Organization",
			ParameterType = typeof(string),
			Position = 12,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "NotAfterUtc",
			ParameterType = typeof(global::System.DateTime?),
			Position = 13,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "IssuedAtUtc",
			ParameterType = typeof(global::System.DateTime?),
			Position = 14,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "CertificateThumbprintSha256",
			ParameterType = typeof(string),
			Position = 15,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "CsrPublicKeyThumbprintSha256",
			ParameterType = typeof(string),
			Position = 16,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "DaysUntilExpiry",
			ParameterType = typeof(int?),
			Position = 17,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "IsExpiringSoon",
			ParameterType = typeof(bool?),
			Position = 18,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "IsExpired",
			ParameterType = typeof(bool),
			Position = 19,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = false
		},
		new()
		{
			Name = "ServerRetainsPrivateKey",
			ParameterType = typeof(bool),
			Position = 20,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = false
		},
		new()
		{
			Name = "CaStatusKind",
			ParameterType = typeof(string),
			Position = 21,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "CaLastCheckedAtUtc",
			ParameterType = typeof(global::System.DateTime?),
			Position = 22,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "OperationalStatusKind",
			ParameterType = typeof(string),
			Position = 23,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = false
		},
		new()
		{
			Name = "IdSuccessorCertificate",
			ParameterType = typeof(global::System.Guid?),
			Position = 24,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "SuccessorKind",
			ParameterType = typeof(string),
			Position = 25,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "IdPredecessorCertificate",
			ParameterType = typeof(global::System.Guid?),
			Position = 26,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "ScheduledRevokeAtUtc",
			ParameterType = typeof(global::System.DateTime?),
			Position = 27,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
		new()
		{
			Name = "RekeyStartedAtUtc",
			ParameterType = typeof(global::System.DateTime?),
			Position = 28,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true
		},
	};

	/// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
	public JsonTypeInfo<global::AlreLio.Api.Endpoints.Management.CertificateRequestCsrKeyResponse> CertificateRequestCsrKeyResponse => _CertificateRequestCsrKeyResponse ??= (JsonTypeInfo<global::AlreLio.Api.Endpoints.Management.CertificateRequestCsrKeyResponse>)Options.GetTypeInfo(typeof(global::AlreLio.Api.Endpoints.Management.CertificateRequestCsrKeyResponse));

	/// <summary>
	/// Builds the contract for CertificateRequestCsrKeyResponse for the given options. Reading goes
	/// through its two-argument constructor, and writing goes through the generated serialize
	/// handler.
	/// </summary>
	private JsonTypeInfo<global::AlreLio.Api.Endpoints.Management.CertificateRequestCsrKeyResponse> Create_CertificateRequestCsrKeyResponse(JsonSerializerOptions options)
	{
		// If the options resolve a custom converter for this type at runtime, the helper returns
		// type info built around that converter, and the generated object metadata below is
		// skipped entirely.
		if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlreLio.Api.Endpoints.Management.CertificateRequestCsrKeyResponse>(options, out JsonTypeInfo<global::AlreLio.Api.Endpoints.Management.CertificateRequestCsrKeyResponse> jsonTypeInfo))
		{
			// The creator receives constructor arguments as an object array and casts them by
			// position: index 0 to string and index 1 to int?. These casts must stay in step with
			// the parameter metadata and the reflected constructor signature.
			JsonObjectInfoValues<global::AlreLio.Api.Endpoints.Management.CertificateRequestCsrKeyResponse> objectInfo = new()
			{
				ObjectWithParameterizedConstructorCreator = static args => new global::AlreLio.Api.Endpoints.Management.CertificateRequestCsrKeyResponse((string)args[0], (int?)args[1]),
				PropertyMetadataInitializer = _ => CertificateRequestCsrKeyResponsePropInit(options),
				ConstructorParameterMetadataInitializer = CertificateRequestCsrKeyResponseCtorParamInit,
				ConstructorAttributeProviderFactory = static () => typeof(global::AlreLio.Api.Endpoints.Management.CertificateRequestCsrKeyResponse).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(string), typeof(int?)], modifiers: null),
				SerializeHandler = CertificateRequestCsrKeyResponseSerializeHandler
			};

			// CreateObjectInfo combines the options with the creator, the property and parameter
			// initializers and the serialize handler into one typed JsonTypeInfo.
			jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
			// Null leaves number handling unset at the type level, so the number-handling setting
			// on the options applies.
			jsonTypeInfo.NumberHandling = null;
		}

		// Runs on both paths, so the converter-based info and the generated info alike report this
		// context as the resolver that produced them.
		jsonTypeInfo.OriginatingResolver = this;
		return jsonTypeInfo;
	}
}
