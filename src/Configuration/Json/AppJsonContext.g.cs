#nullable enable

namespace AlreLio.Configuration.Json
{
    public partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void ManagedCertificateSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlreLio.Shared.Configuration.ManagedCertificate value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_primaryDnsName, value.PrimaryDNSName);
            writer.WritePropertyName(PropName_subjectAlternativeNames);
            ListStringSerializeHandler(writer, value.SubjectAlternativeNames);
            writer.WritePropertyName(PropName_keySource);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.KeySource, CertificateKeySourceKind);
            writer.WritePropertyName(PropName_keyCustody);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.KeyCustody, CertificateKeyCustodyKind);
            writer.WritePropertyName(PropName_keyAlgorithm);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.KeyAlgorithm, CertificateKeyAlgorithmKind);
            writer.WritePropertyName(PropName_idCaProfile);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.IdCaProfile, NullableGuid);
            writer.WriteEndObject();
        }

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::AlreLio.Shared.Configuration.ManagedDNSDomain"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlreLio.Shared.Configuration.ManagedDNSDomain> ManagedDNSDomain
        {
            get => _ManagedDNSDomain ?? (_ManagedDNSDomain = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlreLio.Shared.Configuration.ManagedDNSDomain>)Options.GetTypeInfo(typeof(global::AlreLio.Shared.Configuration.ManagedDNSDomain)));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlreLio.Shared.Configuration.ManagedDNSDomain> Create_ManagedDNSDomain(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlreLio.Shared.Configuration.ManagedDNSDomain>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlreLio.Shared.Configuration.ManagedDNSDomain> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlreLio.Shared.Configuration.ManagedDNSDomain> objectInfo = new()
                {
                    ObjectCreator = () => new global::AlreLio.Shared.Configuration.ManagedDNSDomain(),
                    PropertyMetadataInitializer = _ => ManagedDNSDomainPropInit(options),
                    ConstructorAttributeProviderFactory = () => typeof(global::AlreLio.Shared.Configuration.ManagedDNSDomain).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ManagedDNSDomainSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlreLio.Shared.Configuration.ManagedDNSDomain>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ManagedDNSDomainPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlreLio.Shared.Configuration.ManagedDNSDomain),
                Converter = null,
                Getter = static obj => ((global::AlreLio.Shared.Configuration.ManagedDNSDomain)obj).Id,
                Setter = static (obj, value) => ((global::AlreLio.Shared.Configuration.ManagedDNSDomain)obj).Id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Configuration.ManagedDNSDomain).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlreLio.Shared.Configuration.ManagedDNSDomain),
                Converter = null,
                Getter = static obj => ((global::AlreLio.Shared.Configuration.ManagedDNSDomain)obj).DNSName,
                Setter = static (obj, value) => ((global::AlreLio.Shared.Configuration.ManagedDNSDomain)obj).DNSName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DNSName",
                JsonPropertyName = "dnsName",
                AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Configuration.ManagedDNSDomain).GetProperty("DNSName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlreLio.Shared.Configuration.ManagedDNSDomain),
                Converter = null,
                Getter = static obj => ((global::AlreLio.Shared.Configuration.ManagedDNSDomain)obj).Email,
                Setter = static (obj, value) => ((global::AlreLio.Shared.Configuration.ManagedDNSDomain)obj).Email = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Email",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Configuration.ManagedDNSDomain).GetProperty("Email", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::AlreLio.Shared.Configuration.DNSProvider>> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlreLio.Shared.Configuration.ManagedDNSDomain),
                Converter = null,
                Getter = static obj => ((global::AlreLio.Shared.Configuration.ManagedDNSDomain)obj).Providers,
                Setter = static (obj, value) => ((global::AlreLio.Shared.Configuration.ManagedDNSDomain)obj).Providers = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Providers",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Configuration.ManagedDNSDomain).GetProperty("Providers", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::AlreLio.Shared.Configuration.DNSProvider>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::AlreLio.Shared.Configuration.ManagedCertificate>> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlreLio.Shared.Configuration.ManagedDNSDomain),
                Converter = null,
                Getter = static obj => ((global::AlreLio.Shared.Configuration.ManagedDNSDomain)obj).Certificates,
                Setter = static (obj, value) => ((global::AlreLio.Shared.Configuration.ManagedDNSDomain)obj).Certificates = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Certificates",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Configuration.ManagedDNSDomain).GetProperty("Certificates", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::AlreLio.Shared.Configuration.ManagedCertificate>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            return properties;
        }
    }
}
