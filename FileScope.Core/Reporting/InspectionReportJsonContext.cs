/*
 * Supplies System.Text.Json with fixed type metadata for an inspection report and the types it
 * reaches, so serialization uses known property lists, constructors and write routines rather than
 * discovering them at run time. Each public property asks Options for a type's JsonTypeInfo on
 * first use and caches it in its backing field. Building that metadata goes through a Create_
 * method. That method first uses any converter registered on the options at run time, and
 * otherwise assembles value or object metadata. Object types are read back only through their full
 * constructors and written either through per-property getters or through a serialize handler with
 * a fixed member order. The attributes set camel-case names, indented output and that no member is
 * ever ignored, even when it is null.
 */
#pragma warning disable

namespace FileScope.Core.Reporting
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    [JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
    [JsonSerializable(typeof(global::FileScope.Core.Reporting.InspectionReport))]
    internal sealed partial class InspectionReportJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Each field caches the metadata returned by the matching property below; null means it
        /// has not been resolved yet.
        /// </summary>
        private JsonTypeInfo<bool>? _Boolean;
        private JsonTypeInfo<bool?>? _NullableBoolean;
        private JsonTypeInfo<global::FileScope.Core.Reporting.ExtensionReport>? _ExtensionReport;
        private JsonTypeInfo<global::FileScope.Core.Reporting.FileReport>? _FileReport;
        private JsonTypeInfo<global::FileScope.Core.Reporting.FindingReport>? _FindingReport;
        private JsonTypeInfo<global::FileScope.Core.Reporting.HashReport>? _HashReport;
        private JsonTypeInfo<global::FileScope.Core.Reporting.InspectionReport>? _InspectionReport;
        private JsonTypeInfo<global::FileScope.Core.Reporting.MarkOfTheWebReport>? _MarkOfTheWebReport;
        private JsonTypeInfo<global::FileScope.Core.Reporting.SignatureReport>? _SignatureReport;
        private JsonTypeInfo<global::FileScope.Core.Reporting.SignerReport>? _SignerReport;
        private JsonTypeInfo<global::FileScope.Core.Reporting.ToolReport>? _ToolReport;
        private JsonTypeInfo<global::FileScope.Core.Reporting.TypeMatchReport>? _TypeMatchReport;
        private JsonTypeInfo<global::FileScope.Core.Reporting.TypeReport>? _TypeReport;
        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FileScope.Core.Reporting.FindingReport>>? _IReadOnlyListFindingReport;
        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FileScope.Core.Reporting.TypeMatchReport>>? _IReadOnlyListTypeMatchReport;
        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? _IReadOnlyListString;
        private JsonTypeInfo<DateTimeOffset>? _DateTimeOffset;
        private JsonTypeInfo<DateTimeOffset?>? _NullableDateTimeOffset;
        private JsonTypeInfo<int>? _Int32;
        private JsonTypeInfo<int?>? _NullableInt32;
        private JsonTypeInfo<long>? _Int64;
        private JsonTypeInfo<long?>? _NullableInt64;
        private JsonTypeInfo<string>? _String;

        /// <summary>
        /// Covers public and non-public instance members, so the reflection lookups in the
        /// attribute provider factories find constructors and properties whatever their
        /// accessibility.
        /// </summary>
        private const BindingFlags InstanceMemberBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The ??= resolves through Options only on first access, and later reads return the cached
        /// field. Two threads racing here may both resolve, and the later write is the one kept.
        /// </summary>
        public JsonTypeInfo<bool> Boolean
        {
            get => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }
        /// <summary>
        /// Uses the library's built-in Boolean converter unless a run-time converter for bool is
        /// registered on the options.
        /// </summary>
        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options) { if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo)) { jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter); }; jsonTypeInfo.OriginatingResolver = this; return jsonTypeInfo; }
        public JsonTypeInfo<bool?> NullableBoolean
        {
            get => _NullableBoolean ??= (JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));
        }
        /// <summary>
        /// Wraps the bool converter obtained for these options in a nullable converter, so a null
        /// bool? is written as JSON null and a value as true or false.
        /// </summary>
        private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options) { if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out JsonTypeInfo<bool?> jsonTypeInfo)) { JsonConverter converter = JsonMetadataServices.GetNullableConverter<bool>(options); jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool?>(options, converter); }; jsonTypeInfo.OriginatingResolver = this; return jsonTypeInfo; }
        public JsonTypeInfo<global::FileScope.Core.Reporting.ExtensionReport> ExtensionReport
        {
            get => _ExtensionReport ??= (JsonTypeInfo<global::FileScope.Core.Reporting.ExtensionReport>)Options.GetTypeInfo(typeof(global::FileScope.Core.Reporting.ExtensionReport));
        }
        /// <summary>
        /// A converter for ExtensionReport registered on the options at run time wins; only without
        /// one is the object metadata below built.
        /// </summary>
        private JsonTypeInfo<global::FileScope.Core.Reporting.ExtensionReport> Create_ExtensionReport(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::FileScope.Core.Reporting.ExtensionReport>(options, out JsonTypeInfo<global::FileScope.Core.Reporting.ExtensionReport> jsonTypeInfo))
            {
                // ObjectCreator is null because the type is built only through its four-argument
                // constructor. The args array holds the parameter values in the positions given by
                // ExtensionReportCtorParamInit, so reordering either side breaks the casts.
                JsonObjectInfoValues<global::FileScope.Core.Reporting.ExtensionReport> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new global::FileScope.Core.Reporting.ExtensionReport((string)args[0], (string)args[1], (global::System.Collections.Generic.IReadOnlyList<string>)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => ExtensionReportPropInit(options),
                    ConstructorParameterMetadataInitializer = ExtensionReportCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::FileScope.Core.Reporting.ExtensionReport).GetConstructor(InstanceMemberBindingFlags, binder: null, new global::System.Type[] { typeof(string), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<string>), typeof(string) }, null),
                    SerializeHandler = ExtensionReportSerializeHandler
                };
                // The property and constructor-parameter initializers are passed as callbacks that
                // the library runs when it needs them, not here.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both branches, so metadata coming from a run-time converter is also
            // attributed to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Lists the four serialized properties in the order Status, Extension, Expected,
        /// Explanation. With no JsonPropertyName, the camel-case policy turns each PropertyName
        /// into the JSON key, for example Explanation into explanation. The setters throw because
        /// the properties are init-only, so deserialized values arrive through the constructor
        /// instead.
        /// </summary>
        private static JsonPropertyInfo[] ExtensionReportPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];
            // AttributeProviderFactory looks the property up by name, type and an empty index
            // list, and does so only when attribute data is requested.
            var info0 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FileScope.Core.Reporting.ExtensionReport),
                Converter = null,
                Getter = static obj => ((global::FileScope.Core.Reporting.ExtensionReport)obj).Status,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FileScope.Core.Reporting.ExtensionReport).GetProperty("Status", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // IsGetNullable and IsSetNullable set to false mark Status as non-nullable. When the
            // options enable RespectNullableAnnotations, a null Status fails on write or read;
            // otherwise these flags have no effect.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FileScope.Core.Reporting.ExtensionReport),
                Converter = null,
                Getter = static obj => ((global::FileScope.Core.Reporting.ExtensionReport)obj).Extension,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Extension",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FileScope.Core.Reporting.ExtensionReport).GetProperty("Extension", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Extension keeps the default nullable flags, matching its constructor parameter, the
            // only one with IsNullable true. A null extension is therefore accepted in both
            // directions.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FileScope.Core.Reporting.ExtensionReport),
                Converter = null,
                Getter = static obj => ((global::FileScope.Core.Reporting.ExtensionReport)obj).Expected,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Expected",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FileScope.Core.Reporting.ExtensionReport).GetProperty("Expected", InstanceMemberBindingFlags, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Expected is treated as non-nullable like Status; how its elements are written comes
            // from the IReadOnlyList<string> metadata for these options.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FileScope.Core.Reporting.ExtensionReport),
                Converter = null,
                Getter = static obj => ((global::FileScope.Core.Reporting.ExtensionReport)obj).Explanation,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Explanation",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FileScope.Core.Reporting.ExtensionReport).GetProperty("Explanation", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Explanation gets the same non-nullable flags as Status.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            return properties;
        }
        /// <summary>
        /// Writes an ExtensionReport directly with the Utf8JsonWriter when the library takes its
        /// fast path, bypassing the property metadata. All four members are written unconditionally
        /// and in the same order as the metadata, in line with the Never ignore condition.
        /// </summary>
        private void ExtensionReportSerializeHandler(Utf8JsonWriter writer, global::FileScope.Core.Reporting.ExtensionReport? value)
        {
            // A null report becomes a JSON null rather than an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            // For example, a report with Status "ok" and a null Extension produces an object with
            // status first, then extension as null, followed by expected and explanation.
            writer.WriteStartObject();
            writer.WriteString(PropName_status, value.Status);
            // WriteString writes a JSON null when Extension is null, so the extension key is still
            // present.
            writer.WriteString(PropName_extension, value.Extension);
            // Only the name is written here; the list handler that follows must write the value.
            writer.WritePropertyName(PropName_expected);
            IReadOnlyListStringSerializeHandler(writer, value.Expected);
            writer.WriteString(PropName_explanation, value.Explanation);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Describes the constructor's four parameters. Position must equal the index the creator
        /// reads from args, and each Name pairs the parameter with the property of the same name,
        /// so a JSON member fills the right argument. HasDefaultValue false means no parameter is
        /// optional; by default, a member missing from the JSON is passed as its type's default.
        /// </summary>
        private static JsonParameterInfoValues[] ExtensionReportCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Status",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Extension",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Expected",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Explanation",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };
        /// <summary>
        /// The same lazy caching as the other properties, here for FileReport.
        /// </summary>
        public JsonTypeInfo<global::FileScope.Core.Reporting.FileReport> FileReport
        {
            get => _FileReport ??= (JsonTypeInfo<global::FileScope.Core.Reporting.FileReport>)Options.GetTypeInfo(typeof(global::FileScope.Core.Reporting.FileReport));
        }
        /// <summary>
        /// Built like ExtensionReport: a run-time converter wins, otherwise the object metadata is
        /// constructed only through the constructor.
        /// </summary>
        private JsonTypeInfo<global::FileScope.Core.Reporting.FileReport> Create_FileReport(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::FileScope.Core.Reporting.FileReport>(options, out JsonTypeInfo<global::FileScope.Core.Reporting.FileReport> jsonTypeInfo))
            {
                // The fifteen arguments follow the constructor's order. Nullable casts such as
                // (long?)args[3] accept either null or a boxed value, so absent numbers,
                // timestamps and flags stay null. The Type array in
                // ConstructorAttributeProviderFactory must list the same fifteen types in the same
                // order, or GetConstructor returns null.
                JsonObjectInfoValues<global::FileScope.Core.Reporting.FileReport> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new global::FileScope.Core.Reporting.FileReport((string)args[0], (string)args[1], (string)args[2], (long?)args[3], (global::System.DateTimeOffset?)args[4], (global::System.DateTimeOffset?)args[5], (global::System.DateTimeOffset?)args[6], (global::System.DateTimeOffset?)args[7], (global::System.Collections.Generic.IReadOnlyList<string>)args[8], (string)args[9], (int?)args[10], (bool?)args[11], (string)args[12], (string)args[13], (bool?)args[14]),
                    PropertyMetadataInitializer = _ => FileReportPropInit(options),
                    ConstructorParameterMetadataInitializer = FileReportCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::FileScope.Core.Reporting.FileReport).GetConstructor(InstanceMemberBindingFlags, binder: null, new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(long?), typeof(global::System.DateTimeOffset?), typeof(global::System.DateTimeOffset?), typeof(global::System.DateTimeOffset?), typeof(global::System.DateTimeOffset?), typeof(global::System.Collections.Generic.IReadOnlyList<string>), typeof(string), typeof(int?), typeof(bool?), typeof(string), typeof(string), typeof(bool?) }, null),
                    SerializeHandler = FileReportSerializeHandler
                };
                // As with ExtensionReport, FileReportPropInit and FileReportCtorParamInit are
                // handed over as callbacks and run later by the library.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            // Tags the metadata with this context whichever branch produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
