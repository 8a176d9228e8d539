using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaNor.Core.Api;

/// <summary>
/// Configuración central de serialización JSON del contrato con BRARIVIK.
/// Los DTOs de este paquete usan snake_case y toleran strings numéricos.
/// </summary>
public static class BrariVikJson
{
    /// <summary>
    /// Web defaults make property matching case-insensitive, numbers sent as JSON strings still
    /// parse, and null properties are left out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web)
    {
        // BRARIVIK serializa todo en snake_case, no camelCase.
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new BoolFlexible(), new TextoFlexible() }
    };
}
