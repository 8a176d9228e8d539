using System.Globalization;

namespace SytaNor.Core.Sincronizacion;

/// <summary>
/// Línea canónica que se sube al admin. Estructuralmente equivalente a
/// <c>SaleDetailRequest</c> del admin (C# record) y al <c>VentaLineaDto</c>
/// del POS web. Una única forma cubre las tres superficies.
///
/// Campos de presentación son nullable: si no aplica (venta a granel o producto
/// legacy sin presentaciones), van null y el admin los trata como «sin
/// presentación», exactamente como hoy con un ticket emitido desde el web.
/// </summary>
public sealed record LineaSubida(
    long? ProductoId,
    string Descripcion,
    decimal Cantidad,
    decimal Precio,
    decimal Descuento,
    decimal Impuesto,
    decimal Total,
    long? PresentacionId = null,
    string? Presentacion = null,
    decimal? Factor = null,
    string? UnidadPresentacion = null)
{
    /// <summary>
    /// Quantity and price come from the original line, while discount, tax and total come from the
    /// calculated values. Factor and unit are sent only when PresentacionId is set, so a line
    /// without a presentation leaves them null. The unit is formatted with the invariant culture so
    /// device regional settings don't change it.
    /// </summary>
    public static LineaSubida De(Ventas.LineaCalculada l) => new(
        ProductoId: l.Origen.ProductoId,
        Descripcion: l.Origen.Descripcion,
        Cantidad: l.Origen.Cantidad,
        Precio: l.Origen.Precio,
        Descuento: l.DescuentoMonto,
        Impuesto: l.Impuesto,
        Total: l.Total,
        PresentacionId: l.Origen.PresentacionId,
        Presentacion: l.Origen.Presentacion,
        Factor: l.Origen.PresentacionId is not null ? l.Origen.Factor : null,
        UnidadPresentacion: l.Origen.PresentacionId is not null
            ? l.Origen.UnidadMedida.ToString(CultureInfo.InvariantCulture)
            : null);
}

/// <summary>Pago canónico. Cubre tanto pagos únicos como pagos parciales del cobro.</summary>
public sealed record PagoSubida(long FormaPagoId, decimal Monto, string? Referencia);
