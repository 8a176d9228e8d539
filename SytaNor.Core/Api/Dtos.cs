/*
 * Immutable records describing clients, invoice lines, a sealed payload and an e-invoice response
 * for the remote contract.
 */
using System.Text.Json.Serialization;

namespace SytaNor.Core.Api;

public sealed record ClienteRef(long Id, string Nombre, string RncCedula);

/// <summary>
/// The trailing presentation fields default to null, so callers may omit them.
/// </summary>
public sealed record LineaFacturaRemota(
    long? ProductoId,
    string Descripcion,
    decimal Cantidad,
    decimal Devuelta,
    decimal Precio,
    decimal Descuento,
    decimal Impuesto,
    decimal Total,
    long? PresentacionId = null,
    string? Presentacion = null,
    decimal? Factor = null,
    string? UnidadPresentacion = null);

/// <summary>
/// JsonPropertyName pins these camelCase names, for example wrappedKey, which a snake_case naming
/// policy would otherwise write as wrapped_key.
/// </summary>
public sealed record Sellado(
    [property: JsonPropertyName("alg")] string Alg,
    [property: JsonPropertyName("wrappedKey")] string WrappedKey,
    [property: JsonPropertyName("iv")] string Iv,
    [property: JsonPropertyName("tag")] string Tag,
    [property: JsonPropertyName("ciphertext")] string Ciphertext);

/// <summary>
/// Every field is nullable, so a response missing any of them still deserializes with null there.
/// </summary>
public sealed record RespuestaEcf(string? Encf, string? Estado, string? EstadoDgii, string? PlataformaId,
                                  string? Error);
