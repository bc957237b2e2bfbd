#nullable disable annotations

namespace GardaDex.Moteur
{
    public partial class ConfigJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GardaDex.Moteur.ManifesteInstallation> ManifesteInstallation
            => _ManifesteInstallation ?? (_ManifesteInstallation = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GardaDex.Moteur.ManifesteInstallation>)Options.GetTypeInfo(typeof(global::GardaDex.Moteur.ManifesteInstallation)));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GardaDex.Moteur.ManifesteInstallation> Create_ManifesteInstallation(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GardaDex.Moteur.ManifesteInstallation>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GardaDex.Moteur.ManifesteInstallation> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GardaDex.Moteur.ManifesteInstallation> objectInfo = new()
                {
                    ObjectCreator = static () => new global::GardaDex.Moteur.ManifesteInstallation(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ManifesteInstallationPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GardaDex.Moteur.ManifesteInstallation).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Type.EmptyTypes, null),
                    SerializeHandler = static (writer, value) => ManifesteInstallationSerializeHandler(writer, value),
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GardaDex.Moteur.ManifesteInstallation>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
