namespace SytaNor.Core.Ventas;

/// <summary>
/// Presentación alternativa de un producto para el caché local:
/// caja, six-pack, pacas… Trae el factor a la unidad base del producto
/// (se multiplica: 24 cajas × 6 = 144 unidades) y, si tiene precio propio,
/// su precio de venta. Sin precio propio se calcula del precio de la unidad
/// × el factor.
/// </summary>
public sealed record PresentacionLocal(
    long     Id,
    string   Nombre,
    decimal  Factor,
    decimal? Precio,
    string?  CodigoBarras,
    string?  Unidad)
{
    /// <summary>
    /// Precio de venta de la presentación para un nivel de precio del cliente:
    /// presentación sin precio propio = precio del nivel × Factor.
    /// </summary>
    public decimal PrecioPara(ProductoLocal p, int nivel) =>
        Precio is > 0
            ? decimal.Round(Precio.Value, 4, MidpointRounding.AwayFromZero)
            : decimal.Round(p.PrecioNivel(nivel) * Factor, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Unidad de medida para el DGII E31: la <c>Unidad</c> de la
    /// presentación si es un código numérico positivo, de lo contrario el
    /// genérico <c>43 UNIDAD</c>.
    /// </summary>
    public int UnidadDgii
    {
        get
        {
            // int.TryParse returns false for null, blank, decimal text or a number beyond int
            // range, so those fall back to 43 just like zero or negative codes. For example, "12"
            // gives 12 and "-5" gives 43.
            return int.TryParse(Unidad, out int cod) && cod > 0
                ? cod
                : 43;
        }
    }
}
