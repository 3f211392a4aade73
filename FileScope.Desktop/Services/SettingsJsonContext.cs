namespace FileScope.Desktop.Services;

using System.Text.Json.Serialization;

[JsonSerializable(typeof(DesktopSettings))]
[JsonSourceGenerationOptions(WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UseStringEnumConverter = true)]
internal sealed partial class SettingsJsonContext : JsonSerializerContext
{
}
