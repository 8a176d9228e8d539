namespace SytaNor.Core.Sincronizacion;

/// <summary>
/// Resultado individual del procesamiento de un elemento.
/// </summary>
public sealed record ResultadoElemento(
    bool Ok,
    string? Codigo,
    string? Mensaje,
    bool Reintentar,
    System.Text.Json.JsonElement? Ecf,
    long? Id = null,
    string? Numero = null);
