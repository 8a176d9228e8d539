namespace SytaNor.Core.Api;

/// <summary>
/// Presentación / unidad de venta alternativa de un producto.
/// Se expresa en términos de la unidad base (Factor). Ejemplo: CAJA × 24 botellas.
/// </summary>
/// <param name="Id">Identificador único.</param>
/// <param name="Nombre">Nombre legible (ej: "Caja", "Mayorista").</param>
/// <param name="Factor">Factor de conversión: cantidad de unidades base que representa esta presentación.</param>
/// <param name="Precio">Precio de venta para esta presentación. Si es null, usa precio × factor.</param>
/// <param name="CodigoBarras">Código de barras específico para esta presentación.</param>
/// <param name="Unidad">Unidad derivada de la presentación (ej: "cj", "paq").</param>
public sealed record PresentacionDto(
    long Id,
    string Nombre,
    decimal Factor,
    decimal? Precio = null,
    string? CodigoBarras = null,
    string? Unidad = null);
