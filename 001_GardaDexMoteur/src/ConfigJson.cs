#pragma warning disable CS8669

namespace GardaDex.Moteur {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.7010")]
    [JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy=JsonKnownNamingPolicy.CamelCase, WriteIndented=true, ReadCommentHandling=JsonCommentHandling.Skip, AllowTrailingCommas=true, DefaultIgnoreCondition=JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(ConfigProduit))]
    [JsonSerializable(typeof(ManifesteInstallation))]
    [JsonSerializable(typeof(IndexCharge))]
    [JsonSerializable(typeof(OptionsInstallation))]
    [JsonSerializable(typeof(System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>))]
    [JsonSerializable(typeof(System.Collections.Generic.List<string>))]
    public partial class ConfigJson : JsonSerializerContext, IJsonTypeInfoResolver {
        
        private JsonTypeInfo<bool?> _NullableBoolean;

        private JsonTypeInfo<IndexCharge> _IndexCharge;

        private JsonTypeInfo<ManifesteInstallation> _ManifesteInstallation;

        private JsonTypeInfo<OptionsInstallation> _OptionsInstallation;

        private JsonTypeInfo<Dictionary<string, Dictionary<string, string>>> _DictionaryStringDictionaryStringString;

        private JsonTypeInfo<List<string>> _ListString;

        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo)) {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        public JsonTypeInfo<bool?> NullableBoolean {
            get {
                return this._NullableBoolean ??= (JsonTypeInfo<bool?>)this.Options.GetTypeInfo(typeof(bool?));
            }
        }
        
        private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out JsonTypeInfo<bool?> jsonTypeInfo)) {
                JsonConverter<bool?> converter = JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        private JsonTypeInfo<AncienneInstallation> Create_AncienneInstallation(JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<AncienneInstallation>(options, out JsonTypeInfo<AncienneInstallation> jsonTypeInfo)) {
                var objectInfo = new JsonObjectInfoValues<AncienneInstallation>() {
                    ObjectCreator = () => new AncienneInstallation(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AncienneInstallationPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(AncienneInstallation).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, binder: null, System.Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = AncienneInstallationSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<AncienneInstallation>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] AncienneInstallationPropInit(JsonSerializerOptions options) {
            var properties = new JsonPropertyInfo[2];
            var info0 = new JsonPropertyInfoValues<string?>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AncienneInstallation),
                Converter = null,
                Getter = static obj => ((AncienneInstallation)obj).Type,
                Setter = static (obj, value) => ((AncienneInstallation)obj).Type = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Type",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AncienneInstallation).GetProperty("Type", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(string), types: System.Array.Empty<Type>(), modifiers: null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new JsonPropertyInfoValues<string?>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AncienneInstallation),
                Converter = null,
                Getter = static obj => ((AncienneInstallation)obj).Cle,
                Setter = static (obj, value) => ((AncienneInstallation)obj).Cle = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Cle",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AncienneInstallation).GetProperty("Cle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(string), types: System.Array.Empty<Type>(), modifiers: null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            return properties;
        }
        
        private void AncienneInstallationSerializeHandler(Utf8JsonWriter writer, AncienneInstallation? value) {
            if (value == null) {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            var valueType = value.Type;
            if (valueType != null) {
                writer.WriteString(PropName_type, valueType);
            }
            var valueCle = value.Cle;
            if (valueCle != null) {
                writer.WriteString(PropName_cle, valueCle);
            }
            writer.WriteEndObject();
        }
        
        private JsonTypeInfo<Association> Create_Association(JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Association>(options, out JsonTypeInfo<Association> jsonTypeInfo)) {
                var objectInfo = new JsonObjectInfoValues<Association>() {
                    ObjectCreator = () => new Association(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AssociationPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(Association).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, binder: null, System.Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = AssociationSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Association>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] AssociationPropInit(JsonSerializerOptions options) {
            var properties = new JsonPropertyInfo[5];
            var info0 = new JsonPropertyInfoValues<string?>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Association),
                Converter = null,
                Getter = static obj => ((Association)obj).Extension,
                Setter = static (obj, value) => ((Association)obj).Extension = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Extension",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Association).GetProperty("Extension", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(string), types: System.Array.Empty<Type>(), modifiers: null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new JsonPropertyInfoValues<string?>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Association),
                Converter = null,
                Getter = static obj => ((Association)obj).ProgId,
                Setter = static (obj, value) => ((Association)obj).ProgId = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ProgId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Association).GetProperty("ProgId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(string), types: System.Array.Empty<Type>(), modifiers: null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new JsonPropertyInfoValues<string?>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Association),
                Converter = null,
                Getter = static obj => ((Association)obj).Description,
                Setter = static (obj, value) => ((Association)obj).Description = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Description",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Association).GetProperty("Description", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(string), types: System.Array.Empty<Type>(), modifiers: null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info3 = new JsonPropertyInfoValues<string?>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Association),
                Converter = null,
                Getter = static obj => ((Association)obj).Icone,
                Setter = static (obj, value) => ((Association)obj).Icone = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Icone",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Association).GetProperty("Icone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(string), types: System.Array.Empty<Type>(), modifiers: null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            var info4 = new JsonPropertyInfoValues<bool>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Association),
                Converter = null,
                Getter = static obj => ((Association)obj).ParDefaut,
                Setter = static (obj, value) => ((Association)obj).ParDefaut = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ParDefaut",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Association).GetProperty("ParDefaut", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(bool), types: System.Array.Empty<Type>(), modifiers: null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);
            return properties;
        }
        
        private void AssociationSerializeHandler(Utf8JsonWriter writer, Association? value) {
            if (value == null) {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            var valueExtension = value.Extension;
            if (valueExtension != null) {
                writer.WriteString(PropName_extension, valueExtension);
            }
            var valueProgId = value.ProgId;
            if (valueProgId != null) {
                writer.WriteString(PropName_progId, valueProgId);
            }
            var valueDescription = value.Description;
            if (valueDescription != null) {
                writer.WriteString(PropName_description, valueDescription);
            }
            var valueIcone = value.Icone;
            if (valueIcone != null) {
                writer.WriteString(PropName_icone, valueIcone);
            }
            writer.WriteBoolean(PropName_parDefaut, value.ParDefaut);
            writer.WriteEndObject();
        }
        
        private JsonTypeInfo<ConfigProduit> _ConfigProduit;
        
        public JsonTypeInfo<ConfigProduit> ConfigProduit {
            get {
                return this._ConfigProduit ??= (JsonTypeInfo<ConfigProduit>)this.Options.GetTypeInfo(typeof(ConfigProduit));
            }
        }
        
        private JsonTypeInfo<ConfigProduit> Create_ConfigProduit(JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ConfigProduit>(options, out JsonTypeInfo<ConfigProduit> jsonTypeInfo)) {
                var objectInfo = new JsonObjectInfoValues<ConfigProduit>() {
                    ObjectCreator = () => new ConfigProduit(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ConfigProduitPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(ConfigProduit).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, binder: null, System.Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = ConfigProduitSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ConfigProduit>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
