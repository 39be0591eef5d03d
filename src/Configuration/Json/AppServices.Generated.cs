/*
 * Supplies System.Text.Json metadata and direct JSON writers for the DNS record provider
 * observation and source response types on AppJsonContext. The public typed properties fetch their
 * type info from Options.GetTypeInfo on first use and keep it in backing fields. The Create_
 * methods build that info from constructor, property and serializer tables, unless a runtime
 * custom converter is registered for the type. The serialize handlers write JSON straight to a
 * Utf8JsonWriter. The array handler passes each element to the observation handler, and the source
 * handler writes its three properties in a fixed order.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using AlreLio.Api.Endpoints.Management;
namespace AlreLio.Configuration.Json;

public partial class AppJsonContext : JsonSerializerContext
{
	/// <summary>
	/// Position must match the order of the observation constructor's arguments, because the values
	/// read from JSON are placed into an argument array by these indexes. Only Priority and
	/// TtlSeconds are marked nullable, and none of the seven parameters has a default value.
	/// </summary>
	private static JsonParameterInfoValues[] DNSRecordProviderObservationResponseCtorParamInit() => new JsonParameterInfoValues[]
	{
		new()
		{
			Name = "Name",
			ParameterType = typeof(string),
			Position = 0,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = false,
		},
		new()
		{
			Name = "RecordType",
			ParameterType = typeof(string),
			Position = 1,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = false,
		},
		new()
		{
			Name = "Content",
			ParameterType = typeof(string),
			Position = 2,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = false,
		},
		new()
		{
			Name = "Priority",
			ParameterType = typeof(int?),
			Position = 3,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true,
		},
		new()
		{
			Name = "TtlSeconds",
			ParameterType = typeof(int?),
			Position = 4,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = true,
		},
		new()
		{
			Name = "MatchesSelectedRecord",
			ParameterType = typeof(bool),
			Position = 5,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = false,
		},
		new()
		{
			Name = "Providers",
			ParameterType = typeof(DNSRecordProviderSourceResponse[]),
			Position = 6,
			HasDefaultValue = false,
			DefaultValue = null,
			IsNullable = false,
		}
	};

	/// <summary>
	/// With `??`, only the first read calls Options.GetTypeInfo and casts the result. Later reads
	/// return the stored field.
	/// </summary>
	public JsonTypeInfo<DNSRecordProviderObservationResponse[]> DNSRecordProviderObservationResponseArray => _DNSRecordProviderObservationResponseArray ?? (_DNSRecordProviderObservationResponseArray = (JsonTypeInfo<DNSRecordProviderObservationResponse[]>)Options.GetTypeInfo(typeof(DNSRecordProviderObservationResponse[])));

	private JsonTypeInfo<DNSRecordProviderObservationResponse[]> Create_DNSRecordProviderObservationResponseArray(JsonSerializerOptions options)
	{
		// When a custom converter for the array type is found in options, its type info is used as
		// it is and the collection metadata below is not built.
		if (!TryGetTypeInfoForRuntimeCustomConverter<DNSRecordProviderObservationResponse[]>(options, out JsonTypeInfo<DNSRecordProviderObservationResponse[]> jsonTypeInfo))
		{
			JsonCollectionInfoValues<DNSRecordProviderObservationResponse[]> collectionInfo = new()
			{
				ObjectCreator = null,
				SerializeHandler = DNSRecordProviderObservationResponseArraySerializeHandler
			};

			// The array info uses DNSRecordProviderObservationResponseArraySerializeHandler as its
			// fast write path.
			jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<DNSRecordProviderObservationResponse>(options, collectionInfo);
			jsonTypeInfo.NumberHandling = default;
		}

		// This runs on both branches, so even converter-backed info names this context as its
		// resolver.
		jsonTypeInfo.OriginatingResolver = this;
		return jsonTypeInfo;
	}

	private void DNSRecordProviderObservationResponseArraySerializeHandler(Utf8JsonWriter writer, DNSRecordProviderObservationResponse[] value)
	{
		// A null array is written as the JSON literal null, not as an empty array.
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}

		writer.WriteStartArray();

		// Elements are written in index order between the brackets, so a two-element array comes
		// out as [first,second]. Each element is written by the observation handler.
		for (int i = 0; i < value.Length; i++)
		{
			DNSRecordProviderObservationResponseSerializeHandler(writer, value[i]);
		}

		writer.WriteEndArray();
	}

	public JsonTypeInfo<DNSRecordProviderSourceResponse> DNSRecordProviderSourceResponse => _DNSRecordProviderSourceResponse ?? (_DNSRecordProviderSourceResponse = (JsonTypeInfo<DNSRecordProviderSourceResponse>)Options.GetTypeInfo(typeof(DNSRecordProviderSourceResponse)));

	private JsonTypeInfo<DNSRecordProviderSourceResponse> Create_DNSRecordProviderSourceResponse(JsonSerializerOptions options)
	{
		if (!TryGetTypeInfoForRuntimeCustomConverter<DNSRecordProviderSourceResponse>(options, out JsonTypeInfo<DNSRecordProviderSourceResponse> jsonTypeInfo))
		{
			JsonObjectInfoValues<DNSRecordProviderSourceResponse> objectInfo = new()
			{
				ObjectCreator = null,
				ObjectWithParameterizedConstructorCreator = static args => new DNSRecordProviderSourceResponse((global::System.Guid?)args[0], (string)args[1], (string)args[2]),
				PropertyMetadataInitializer = _ => DNSRecordProviderSourceResponsePropInit(options),
				ConstructorParameterMetadataInitializer = DNSRecordProviderSourceResponseCtorParamInit,
				ConstructorAttributeProviderFactory = static () => typeof(DNSRecordProviderSourceResponse).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(global::System.Guid?), typeof(string), typeof(string) }, null),
				SerializeHandler = DNSRecordProviderSourceResponseSerializeHandler
			};

			jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<DNSRecordProviderSourceResponse>(options, objectInfo);
			jsonTypeInfo.NumberHandling = default;
		}

		jsonTypeInfo.OriginatingResolver = this;
		return jsonTypeInfo;
	}

	private static JsonPropertyInfo[] DNSRecordProviderSourceResponsePropInit(JsonSerializerOptions options)
	{
		// The slots are filled in the order ProviderId, ServerAddress, Name.
		JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

		JsonPropertyInfoValues<global::System.Guid?> info0 = new()
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(DNSRecordProviderSourceResponse),
			Converter = null,
			Getter = static obj => ((DNSRecordProviderSourceResponse)obj).ProviderId,
			Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
			IgnoreCondition = default,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "ProviderId",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(DNSRecordProviderSourceResponse).GetProperty("ProviderId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), null),
		};

		properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

		JsonPropertyInfoValues<string> info1 = new()
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(DNSRecordProviderSourceResponse),
			Converter = null,
			Getter = static obj => ((DNSRecordProviderSourceResponse)obj).ServerAddress,
			Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
			IgnoreCondition = default,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "ServerAddress",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(DNSRecordProviderSourceResponse).GetProperty("ServerAddress", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
		};

		properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

		JsonPropertyInfoValues<string> info2 = new()
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(DNSRecordProviderSourceResponse),
			Converter = null,
			Getter = static obj => ((DNSRecordProviderSourceResponse)obj).Name,
			Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
			IgnoreCondition = default,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "Name",
			JsonPropertyName = null,
			AttributeProviderFactory = static () => typeof(DNSRecordProviderSourceResponse).GetProperty("Name", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
		};

		properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

		return properties;
	}

	private void DNSRecordProviderSourceResponseSerializeHandler(Utf8JsonWriter writer, DNSRecordProviderSourceResponse value)
	{
		// A null instance is written as the JSON literal null.
		if (value is null)
		{
			writer.WriteNullValue();
			return;
		}

		writer.WriteStartObject();
		// ProviderId is written through the NullableGuid type info. A null id becomes JSON null,
		// and a Guid becomes a JSON string.
		writer.WritePropertyName(PropName_providerId);
		JsonSerializer.Serialize(writer, value.ProviderId, NullableGuid);
		// The names come from prebuilt PropName_ fields, so this path writes fixed names and does
		// not read the property metadata above. A null string value is written as JSON null.
		writer.WriteString(PropName_serverAddress, value.ServerAddress);
		writer.WriteString(PropName_name, value.Name);
		writer.WriteEndObject();
	}
}
