#nullable enable
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS0618
#pragma warning disable CS0419
namespace AlreLio.Shared.Persistence.Certificate
{
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.27113")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload))]
    public sealed partial class CertificateCaStatusRefreshTaskJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
    }
}
namespace AlreLio.Shared.Persistence.Certificate
{
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.27113")]
    public sealed partial class CertificateCaStatusRefreshTaskJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload>? _CertificateCaStatusRefreshTaskPayload;
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload> CertificateCaStatusRefreshTaskPayload
        {
            get => _CertificateCaStatusRefreshTaskPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload>)Options.GetTypeInfo(typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload> Create_CertificateCaStatusRefreshTaskPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload(){ CertificateId = (global::System.Guid)args[0], PrimaryDNSName = (string)args[1], Trigger = (string)args[2], StatusKind = (string?)args[3], LastCheckedAtUtc = (global::System.DateTime?)args[4], LastCheckError = (string?)args[5] },
                    PropertyMetadataInitializer = _ => CertificateCaStatusRefreshTaskPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = CertificateCaStatusRefreshTaskPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload).GetConstructor(InstanceMemberBindingFlags, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = CertificateCaStatusRefreshTaskPayloadSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CertificateCaStatusRefreshTaskPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload),
                Converter = null,
                Getter = static obj => ((global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload)obj).CertificateId,
                Setter = static (__obj, __value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CertificateId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload).GetProperty("CertificateId", InstanceMemberBindingFlags, binder: null, returnType: typeof(global::System.Guid), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload),
                Converter = null,
                Getter = static obj => ((global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload)obj).PrimaryDNSName,
                Setter = static (__obj, __value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PrimaryDNSName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload).GetProperty("PrimaryDNSName", InstanceMemberBindingFlags, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload),
                Converter = null,
                Getter = static obj => ((global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload)obj).Trigger,
                Setter = static (__obj, __value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Trigger",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload).GetProperty("Trigger", InstanceMemberBindingFlags, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload),
                Converter = null,
                Getter = static obj => ((global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload)obj).StatusKind,
                Setter = static (__obj, __value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "StatusKind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload).GetProperty("StatusKind", InstanceMemberBindingFlags, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload),
                Converter = null,
                Getter = static obj => ((global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload)obj).LastCheckedAtUtc,
                Setter = static (__obj, __value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LastCheckedAtUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload).GetProperty("LastCheckedAtUtc", InstanceMemberBindingFlags, binder: null, returnType: typeof(global::System.DateTime?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload),
                Converter = null,
                Getter = static obj => ((global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload)obj).LastCheckError,
                Setter = static (__obj, __value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LastCheckError",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload).GetProperty("LastCheckError", InstanceMemberBindingFlags, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        private void CertificateCaStatusRefreshTaskPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_CertificateId, value.CertificateId);
            writer.WriteString(PropName_PrimaryDNSName, value.PrimaryDNSName);
            writer.WriteString(PropName_Trigger, value.Trigger);
            writer.WriteString(PropName_StatusKind, value.StatusKind);
            writer.WritePropertyName(PropName_LastCheckedAtUtc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.LastCheckedAtUtc, NullableDateTime);
            writer.WriteString(PropName_LastCheckError, value.LastCheckError);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CertificateCaStatusRefreshTaskPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "CertificateId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "PrimaryDNSName",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Trigger",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "StatusKind",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "LastCheckedAtUtc",
                ParameterType = typeof(global::System.DateTime?),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "LastCheckError",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime>? _DateTime;
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for type <see cref="global::System.DateTime"/>
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> DateTime
        {
            get => _DateTime ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime>)Options.GetTypeInfo(typeof(global::System.DateTime));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> Create_DateTime(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTime>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime>? jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTime>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?>? _NullableDateTime;
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for type <see cref="global::System.DateTime?"/>
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?> NullableDateTime
        {
            get => _NullableDateTime ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?>)Options.GetTypeInfo(typeof(global::System.DateTime?));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?> Create_NullableDateTime(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTime?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateTime>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTime?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid>? _Guid;
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for type <see cref="global::System.Guid"/>
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> Guid
        {
            get => _Guid ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid>)Options.GetTypeInfo(typeof(global::System.Guid));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> Create_Guid(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Guid>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid>? jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Guid>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GuidConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for type <see cref="global::System.String"/>
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
        {
            get => _String ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The default <see cref="global::System.Text.Json.JsonSerializerOptions"/> used by this context.
        /// This can be used to create context instances with user-defined configuration:
        /// <code>
        /// var options = new JsonSerializerOptions(CertificateCaStatusRefreshTaskJsonContext.Default.Options) { WriteIndented = true };
        /// var context = new CertificateCaStatusRefreshTaskJsonContext(options);
        /// </code>
        /// </summary>
        protected override global::System.Text.Json.JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;
        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new();

        /// <summary>
        /// The source-generated options associated with this context.
        /// </summary>
        public static global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskJsonContext Default { get; } = new global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskJsonContext(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));

        /// <summary>
        /// Initializes a new instance of the <see cref="CertificateCaStatusRefreshTaskJsonContext"/> class.
        /// </summary>
        public CertificateCaStatusRefreshTaskJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CertificateCaStatusRefreshTaskJsonContext"/> class
        /// with a specified <see cref="global::System.Text.Json.JsonSerializerOptions"/>.
        /// </summary>
        public CertificateCaStatusRefreshTaskJsonContext(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType>? jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? runtimeConverter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (runtimeConverter != null)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, runtimeConverter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options)!;
                if (converter is null or global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <inheritdoc/>
#pragma warning disable CS8775 // Cannot satisfy this annotation on the implementing method's parameter or return value due to annotations on the corresponding member of the interface that it implements
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
            return typeInfo;
        }
#pragma warning restore CS8775

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(global::AlreLio.Shared.Persistence.Certificate.CertificateCaStatusRefreshTaskPayload))
            {
                return Create_CertificateCaStatusRefreshTaskPayload(options);
            }

            if (type == typeof(global::System.DateTime))
            {
                return Create_DateTime(options);
            }

            if (type == typeof(global::System.DateTime?))
            {
                return Create_NullableDateTime(options);
            }

            if (type == typeof(global::System.Guid))
            {
                return Create_Guid(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            return null;
        }
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

        private static readonly global::System.Text.Json.JsonEncodedText PropName_CertificateId = global::System.Text.Json.JsonEncodedText.Encode("CertificateId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_PrimaryDNSName = global::System.Text.Json.JsonEncodedText.Encode("PrimaryDNSName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Trigger = global::System.Text.Json.JsonEncodedText.Encode("Trigger");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_StatusKind = global::System.Text.Json.JsonEncodedText.Encode("StatusKind");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LastCheckedAtUtc = global::System.Text.Json.JsonEncodedText.Encode("LastCheckedAtUtc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LastCheckError = global::System.Text.Json.JsonEncodedText.Encode("LastCheckError");
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS0618
#pragma warning restore CS0419
