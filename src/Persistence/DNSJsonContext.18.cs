namespace AlreLio.Persistence;

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using AlreLio.Shared.Persistence.Requests;

#nullable disable annotations

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> for the DNS subsystem.
/// </summary>
[JsonSerializable(typeof(DomainRowRollbackDto))]
[JsonSerializable(typeof(DomainCreatePayloadDto))]
[JsonSerializable(typeof(DomainTaskDNSNameEmailPayload))]
[JsonSerializable(typeof(DomainTaskDNSNamePayload))]
[JsonSerializable(typeof(DNSRecordRollbackDto))]
[JsonSerializable(typeof(DNSRecordCreatePayloadDto))]
[JsonSerializable(typeof(DNSRecordDeletePayloadDto))]
[JsonSerializable(typeof(DNSRecordDraftSnapshot))]
[JsonSerializable(typeof(DNSRecordDraftItem))]
[JsonSerializable(typeof(DNSRecordDraftPayload))]
[JsonSerializable(typeof(DNSRecordCommitPlanItem))]
[JsonSerializable(typeof(DNSRecordCommitPlanPayload))]
[JsonSerializable(typeof(DNSRecordExecutionProgress))]
[JsonSerializable(typeof(DNSRecordExecutionPayload))]
[JsonSerializable(typeof(DNSRecordLaunchResult))]
[JsonSerializable(typeof(DNSProviderLinkTaskPayload))]
[JsonSerializable(typeof(DNSProviderUpdateTaskPayload))]
[JsonSerializable(typeof(IdDNSProviderTaskPayload))]
[JsonSerializable(typeof(DNSProviderCreateTaskPayload))]
[JsonSerializable(typeof(TaskRollbackResultPayload))]
[JsonSerializable(typeof(DNSSyncApplyTrackingAcceptedPayload))]
[JsonSerializable(typeof(DNSSyncApplyTrackingCommitPayload))]
[JsonSerializable(typeof(DNSSyncPreImageDbRecordState))]
[JsonSerializable(typeof(DNSSyncPreImageObservedState))]
[JsonSerializable(typeof(DNSZoneApplyObservedPre))]
[JsonSerializable(typeof(DNSAxfrPollTaskPayload))]
[JsonSerializable(typeof(DNSProviderRefreshAllResponse))]
[JsonSerializable(typeof(DNSProviderRefreshResultResponse))]
[JsonSerializable(typeof(SyncApplyCommitRequestSummary))]
[JsonSerializable(typeof(SyncApplyCommitResponseSummary))]
[JsonSerializable(typeof(SyncApplyCommitFailedRequestSummary))]
[JsonSerializable(typeof(SyncApplyRolloutSummary))]
[JsonSerializable(typeof(SyncApplyOrphanRequestSummary))]
[JsonSerializable(typeof(List<DNSRecordDraftItem>))]
[JsonSerializable(typeof(List<string>))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.27113")]
public partial class DNSJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Type metadata for <c>List&lt;DNSRecordDraftItem&gt;</c>; the instance is cached after the first call.
    /// </summary>
    public JsonTypeInfo<List<DNSRecordDraftItem>> ListDNSRecordDraftItem
    {
        get { return _ListDNSRecordDraftItem ??= (JsonTypeInfo<List<DNSRecordDraftItem>>)Options.GetTypeInfo(typeof(List<DNSRecordDraftItem>)); }
    }

    /// <summary>
    /// Type metadata for <c>List&lt;DNSRecordCommitPlanItem&gt;</c>; the instance is cached after the first call.
    /// </summary>
    public JsonTypeInfo<List<DNSRecordCommitPlanItem>> ListDNSRecordCommitPlanItem
    {
        get { return _ListDNSRecordCommitPlanItem ??= (JsonTypeInfo<List<DNSRecordCommitPlanItem>>)Options.GetTypeInfo(typeof(List<DNSRecordCommitPlanItem>)); }
    }

    /// <summary>
    /// List&lt;DNSRecordCommitPlanItem&gt; uses a custom serializer that writes the items array directly.
    /// </summary>
    private JsonTypeInfo<List<DNSRecordCommitPlanItem>> Create_ListDNSRecordCommitPlanItem(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<DNSRecordCommitPlanItem>>(options, out JsonTypeInfo<List<DNSRecordCommitPlanItem>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<DNSRecordCommitPlanItem>> objectInfo = new JsonCollectionInfoValues<List<DNSRecordCommitPlanItem>>
            {
                ObjectCreator = static () => new List<DNSRecordCommitPlanItem>(),
                SerializeHandler = ListDNSRecordCommitPlanItemSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<DNSRecordCommitPlanItem>, DNSRecordCommitPlanItem>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private void ListDNSRecordCommitPlanItemSerializeHandler(Utf8JsonWriter writer, List<DNSRecordCommitPlanItem> value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            DNSRecordCommitPlanItemSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// List&lt;DNSRecordDraftItem&gt; uses a custom serializer that writes the items array directly.
    /// </summary>
    private JsonTypeInfo<List<DNSRecordDraftItem>> Create_ListDNSRecordDraftItem(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<DNSRecordDraftItem>>(options, out JsonTypeInfo<List<DNSRecordDraftItem>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<DNSRecordDraftItem>> objectInfo = new JsonCollectionInfoValues<List<DNSRecordDraftItem>>
            {
                ObjectCreator = static () => new List<DNSRecordDraftItem>(),
                SerializeHandler = ListDNSRecordDraftItemSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<DNSRecordDraftItem>, DNSRecordDraftItem>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private void ListDNSRecordDraftItemSerializeHandler(Utf8JsonWriter writer, List<DNSRecordDraftItem> value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            DNSRecordDraftItemSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    private void UpdateDNSProviderRequestSerializeHandler(Utf8JsonWriter writer, UpdateDNSProviderRequest value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_serverAddress, value.ServerAddress);
        writer.WriteString(PropName_credential, value.Credential);
        writer.WriteBoolean(PropName_updateCredential, value.UpdateCredential);
        writer.WriteString(PropName_tsigAlgorithm, value.TsigAlgorithm);
        writer.WriteString(PropName_tsigKeyName, value.TsigKeyName);
        writer.WriteString(PropName_name, value.Name);
        writer.WriteString(PropName_capabilityKind, value.CapabilityKind);
        writer.WritePropertyName(PropName_rndcPort);
        JsonSerializer.Serialize(writer, value.RndcPort, NullableInt32);
        writer.WriteString(PropName_verifyWithDNSName, value.VerifyWithDNSName);
        writer.WriteBoolean(PropName_verifyConnection, value.VerifyConnection);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Type metadata for <c>List&lt;string&gt;</c>; the instance is cached after the first call.
    /// </summary>
    public JsonTypeInfo<List<string>> ListString
    {
        get { return _ListString ??= (JsonTypeInfo<List<string>>)Options.GetTypeInfo(typeof(List<string>)); }
    }

    private static JsonPropertyInfo[] UpdateDNSProviderRequestPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[10];

        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UpdateDNSProviderRequest),
            Converter = null,
            Getter = static (obj) => ((UpdateDNSProviderRequest)obj).ServerAddress,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "ServerAddress",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(UpdateDNSProviderRequest).GetProperty("ServerAddress", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        var info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UpdateDNSProviderRequest),
            Converter = null,
            Getter = static (obj) => ((UpdateDNSProviderRequest)obj).Credential,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Credential",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(UpdateDNSProviderRequest).GetProperty("Credential", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
        var info2 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UpdateDNSProviderRequest),
            Converter = null,
            Getter = static (obj) => ((UpdateDNSProviderRequest)obj).UpdateCredential,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "UpdateCredential",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(UpdateDNSProviderRequest).GetProperty("UpdateCredential", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
        var info3 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UpdateDNSProviderRequest),
            Converter = null,
            Getter = static (obj) => ((UpdateDNSProviderRequest)obj).TsigAlgorithm,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "TsigAlgorithm",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(UpdateDNSProviderRequest).GetProperty("TsigAlgorithm", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
        var info4 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UpdateDNSProviderRequest),
            Converter = null,
            Getter = static (obj) => ((UpdateDNSProviderRequest)obj).TsigKeyName,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "TsigKeyName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(UpdateDNSProviderRequest).GetProperty("TsigKeyName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
        var info5 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UpdateDNSProviderRequest),
            Converter = null,
            Getter = static (obj) => ((UpdateDNSProviderRequest)obj).Name,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(UpdateDNSProviderRequest).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
        var info6 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UpdateDNSProviderRequest),
            Converter = null,
            Getter = static (obj) => ((UpdateDNSProviderRequest)obj).CapabilityKind,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "CapabilityKind",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(UpdateDNSProviderRequest).GetProperty("CapabilityKind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
        var info7 = new JsonPropertyInfoValues<int?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UpdateDNSProviderRequest),
            Converter = null,
            Getter = static (obj) => ((UpdateDNSProviderRequest)obj).RndcPort,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "RndcPort",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(UpdateDNSProviderRequest).GetProperty("RndcPort", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
        var info8 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UpdateDNSProviderRequest),
            Converter = null,
            Getter = static (obj) => ((UpdateDNSProviderRequest)obj).VerifyWithDNSName,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "VerifyWithDNSName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(UpdateDNSProviderRequest).GetProperty("VerifyWithDNSName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);
        var info9 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UpdateDNSProviderRequest),
            Converter = null,
            Getter = static (obj) => ((UpdateDNSProviderRequest)obj).VerifyConnection,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "VerifyConnection",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(UpdateDNSProviderRequest).GetProperty("VerifyConnection", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);
        return properties;
    }

    private static JsonParameterInfoValues[] UpdateDNSProviderRequestCtorParamInit()
    {
        return [
            new JsonParameterInfoValues
            {
                Name = "ServerAddress",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Credential",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "UpdateCredential",
                ParameterType = typeof(bool),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "TsigAlgorithm",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "TsigKeyName",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "CapabilityKind",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "RndcPort",
                ParameterType = typeof(int?),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "VerifyWithDNSName",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "VerifyConnection",
                ParameterType = typeof(bool),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false,
            },
            ];
    }
}
