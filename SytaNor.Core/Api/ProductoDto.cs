using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SytaNor.Core.Api;

/// <summary>
/// Modelo de producto tal cual lo devuelve el backend.
/// Acepta null en campos que pueden no estar disponibles.
/// Coincide 1:1 con el backend <c>ProductoResponse</c>.
/// </summary>
/// <remarks>
/// v1.2.0: Añadidos <see cref="Precio2"/>, <see cref="Precio3"/> y <see cref="Presentaciones"/>
/// para soportar multi-nivel de precio y unidades de venta.
/// </remarks>
public sealed record ProductoDto(
    long Id,
    string Codigo,
    string CodigoBalanza,
    string Descripcion,
    decimal Precio,
    long? ImpuestoId,
    long? UnidadMedidaId,
    long? CategoriaId,
    string ImagenUrl,
    bool Activo,
    bool ControlaStock,
    bool EsPesado,
    [property: JsonPropertyName("precio_2")] decimal? Precio2 = null,
    [property: JsonPropertyName("precio_3")] decimal? Precio3 = null,
    List<PresentacionDto>? Presentaciones = null,
    bool? Servicio = null);
