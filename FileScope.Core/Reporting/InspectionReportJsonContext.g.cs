namespace FileScope.Core.Reporting
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, WriteIndented = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::FileScope.Core.Reporting.InspectionReport))]
    internal sealed partial class InspectionReportJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
