/*
 * Describes how DatabaseConfig and DNSProvider objects map to and from JSON. For DatabaseConfig,
 * property metadata with typed getter and setter delegates is built for the serializer's reading
 * path. A separate handler writes the six members straight to a Utf8JsonWriter in a fixed order.
 * For DNSProvider, a cached type-info property asks the options for its metadata, and a factory
 * method builds that metadata, deferring property setup to DNSProviderPropInit until the
 * serializer needs it.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Configuration.Json;

/// <summary>
/// Source-generated JSON serialization context for App configuration.
/// </summary>
public partial class AppJsonContext : JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
#nullable disable
    /// <summary>
    /// Returns one entry per DatabaseConfig member in declaration order: Host, Port, DatabaseName,
    /// Username, Password, PasswordFile. A null Converter leaves each member's converter to be
    /// taken from options. A null JsonPropertyName leaves the JSON name to follow PropertyName and
    /// the options' naming policy.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DatabaseConfigPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        // The size 6 must match the number of infoN blocks filled below. Adding a member means
        // growing this array and adding a block; otherwise a slot stays null or the index runs
        // past the end.
        System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

        // Each getter and setter casts the untyped object to DatabaseConfig, so these delegates
        // work only on instances of that type. AttributeProviderFactory looks the property up by
        // name, type and empty index list, and does so only when attributes are requested.
        var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlreLio.Shared.Configuration.DatabaseConfig),
            Converter = null,
            Getter = static obj => ((global::AlreLio.Shared.Configuration.DatabaseConfig)obj).Host,
            Setter = static (obj, value) => ((global::AlreLio.Shared.Configuration.DatabaseConfig)obj).Host = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Host",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Configuration.DatabaseConfig).GetProperty("Host", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        // CreatePropertyInfo ties the entry to this options instance, so the resulting metadata
        // belongs to it.
        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Port is int?, so a null JSON value can be stored as null rather than 0. Unlike the
        // string setters, its setter assigns value without the null-forgiving operator, because
        // null is a valid int?.
        var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlreLio.Shared.Configuration.DatabaseConfig),
            Converter = null,
            Getter = static obj => ((global::AlreLio.Shared.Configuration.DatabaseConfig)obj).Port,
            Setter = static (obj, value) => ((global::AlreLio.Shared.Configuration.DatabaseConfig)obj).Port = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Port",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Configuration.DatabaseConfig).GetProperty("Port", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info1);
        var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlreLio.Shared.Configuration.DatabaseConfig),
            Converter = null,
            Getter = static obj => ((global::AlreLio.Shared.Configuration.DatabaseConfig)obj).DatabaseName,
            Setter = static (obj, value) => ((global::AlreLio.Shared.Configuration.DatabaseConfig)obj).DatabaseName = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "DatabaseName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Configuration.DatabaseConfig).GetProperty("DatabaseName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        var info3 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlreLio.Shared.Configuration.DatabaseConfig),
            Converter = null,
            Getter = static obj => ((global::AlreLio.Shared.Configuration.DatabaseConfig)obj).Username,
            Setter = static (obj, value) => ((global::AlreLio.Shared.Configuration.DatabaseConfig)obj).Username = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Username",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Configuration.DatabaseConfig).GetProperty("Username", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
        // Password and PasswordFile are described as two independent string members, and both are
        // read and written regardless of the other's value.
        var info4 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlreLio.Shared.Configuration.DatabaseConfig),
            Converter = null,
            Getter = static obj => ((global::AlreLio.Shared.Configuration.DatabaseConfig)obj).Password,
            Setter = static (obj, value) => ((global::AlreLio.Shared.Configuration.DatabaseConfig)obj).Password = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Password",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Configuration.DatabaseConfig).GetProperty("Password", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
        var info5 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlreLio.Shared.Configuration.DatabaseConfig),
            Converter = null,
            Getter = static obj => ((global::AlreLio.Shared.Configuration.DatabaseConfig)obj).PasswordFile,
            Setter = static (obj, value) => ((global::AlreLio.Shared.Configuration.DatabaseConfig)obj).PasswordFile = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "PasswordFile",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Configuration.DatabaseConfig).GetProperty("PasswordFile", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[5] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);

        // Slot order here is the order the serializer sees the members in.
        return properties;
    }

    /// <summary>
    /// Writes a DatabaseConfig by hand instead of through the property metadata above. The key
    /// names come from the PropName_ fields, not from DatabaseConfigPropInit, so the two must be
    /// kept in step when a member is added, renamed or removed.
    /// </summary>
    private void DatabaseConfigSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::AlreLio.Shared.Configuration.DatabaseConfig value)
    {
        // A null instance becomes a JSON null literal rather than an empty object, and nothing
        // else is written.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Members are written in the same order as the metadata slots: host, port, database name,
        // username, password, password file.
        writer.WriteStartObject();
        // Utf8JsonWriter.WriteString writes a JSON null when the string is null, so an unset Host
        // appears as null rather than being omitted.
        writer.WriteString(PropName_host, value.Host);
        // Port takes two steps: the name first, then the value through the NullableInt32 metadata,
        // which writes either a number or null. For example, Port = 5432 yields 5432, and Port =
        // null yields null.
        writer.WritePropertyName(PropName_port);
        System.Text.Json.JsonSerializer.Serialize(writer, value.Port, NullableInt32);
        writer.WriteString(PropName_databaseName, value.DatabaseName);
        writer.WriteString(PropName_username, value.Username);
        writer.WriteString(PropName_password, value.Password);
        // PasswordFile is written even when Password is also set, and the reverse holds as well,
        // since no member is skipped.
        writer.WriteString(PropName_passwordFile, value.PasswordFile);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The first access asks Options for DNSProvider metadata and stores it in _DNSProvider, and
    /// later reads return the cached value. The cast relies on the returned metadata being the
    /// generic JsonTypeInfo for DNSProvider.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlreLio.Shared.Configuration.DNSProvider> DNSProvider => _DNSProvider ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlreLio.Shared.Configuration.DNSProvider>)Options.GetTypeInfo(typeof(global::AlreLio.Shared.Configuration.DNSProvider));

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlreLio.Shared.Configuration.DNSProvider> Create_DNSProvider(System.Text.Json.JsonSerializerOptions options)
    {
        // If options supply a runtime converter for DNSProvider, its metadata is used as-is and
        // the object description below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlreLio.Shared.Configuration.DNSProvider>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlreLio.Shared.Configuration.DNSProvider> jsonTypeInfo))
        {
            // The property initializer captures options and runs only when the serializer first
            // needs the property list, so DNSProviderPropInit receives the same options as this
            // call.
            var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlreLio.Shared.Configuration.DNSProvider>
            {
                // Reading creates DNSProvider through its parameterless constructor and then sets
                // properties. No constructor parameters are bound, which matches the null
                // parameterized creator and parameter initializer.
                ObjectCreator = static () => new global::AlreLio.Shared.Configuration.DNSProvider(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => DNSProviderPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Configuration.DNSProvider).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = DNSProviderSerializeHandler
            };

            // CreateObjectInfo combines the creator, the deferred properties and SerializeHandler
            // into typed metadata bound to options.
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlreLio.Shared.Configuration.DNSProvider>(options, objectInfo);
            // A null value sets no type-level override, so number handling falls back to whatever
            // options specify.
            jsonTypeInfo.NumberHandling = null;
        }

        // This is set on both paths, including the runtime-converter one, so the metadata always
        // records this context as the resolver that produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
#nullable restore
}
