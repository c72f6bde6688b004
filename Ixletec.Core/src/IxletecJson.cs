using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixletec.Core;

/// <summary>
/// The one set of JSON rules every persisted Ixletec file uses, so a setting written by one component can be
/// read by another without the two disagreeing over property names.
/// </summary>
public static class IxletecJson
{
    /// <summary>
    /// Options are built per call so each public instance owns its converter list; both share every
    /// rule except indentation.
    /// </summary>
    private static JsonSerializerOptions Create(bool indented) => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = indented,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static readonly JsonSerializerOptions Options = Create(indented: false);
    public static readonly JsonSerializerOptions Pretty = Create(indented: true);
}
