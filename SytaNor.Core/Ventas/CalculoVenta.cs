namespace SytaNor.Core.Ventas;

/// <summary>
/// Un tipo de comprobante ofrecido para este cliente: si está disponible,
/// el motivo si no lo está y cuántos números quedan.
/// </summary>
    public sealed record OpcionComprobante(string Tipo, string Nombre, bool Disponible, string? Motivo, long Restantes);

/// <summary>
/// Totales de la venta separados por tasa: base GRAVADA a 18 % e ITBIS correspondiente,
/// base GRAVADA a 16 % e ITBIS correspondiente, y monto EXENTO.
/// </summary>
public sealed record TotalesVenta(
    IReadOnlyList<LineaCalculada> Lineas,
    decimal SubtotalBruto,
    decimal Descuento,
    decimal Subtotal,
    decimal Itbis,
    decimal Total,
    decimal GravadoI1, decimal ItbisI1,
    decimal GravadoI2, decimal ItbisI2,
    decimal Exento);

/// <summary>
/// PrecioNeto is the unit price after both discounts, unrounded. Base and Impuesto are rounded.
/// Total is their sum.
/// </summary>
public sealed record LineaCalculada(
    LineaCarrito Origen,
    decimal PrecioNeto,
    decimal Base,
    decimal DescuentoMonto,
    decimal Impuesto,
    decimal Total);

/// <summary>
/// Cálculo puro de la venta.
/// Orden: precio → descuento de línea → descuento GLOBAL → cantidad. Por línea se redondea
/// a 2 decimales (half-away-from-zero) y base/impuesto se guardan ya redondeados;
/// los totales son la suma de las líneas, así cuadran al centavo.
/// Base sin ITBIS + ITBIS = total.
/// </summary>
public static class CalculoVenta
{
    // Grupo de ITBIS de una línea. El porcentaje viene de la línea (ImpuestoPct; 0 = exento).
    public const int Tasa18 = 1;
    /// <summary>
    /// Group ids are compared only by equality. They are not percentages.
    /// </summary>
    public const int Tasa16 = 2;
    public const int Exenta = 4;

    /// <summary>
    /// 2.345 gives 2.35 and -2.345 gives -2.35. Banker's rounding would give 2.34.
    /// </summary>
    public static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Calcula totales. <paramref name="descuentoGlobalPct"/> (0-100) se aplica por igual sobre el precio de cada línea,
    /// después del descuento de la línea (<see cref="LineaCarrito.DescuentoPct"/>, también 0-100).
    /// Sólo se aceptan líneas al 18 %, 16 % o exentas (0 %).
    /// </summary>
    public static TotalesVenta Calcular(IReadOnlyList<LineaCarrito> carrito, decimal descuentoGlobalPct = 0m)
    {
        // An empty cart throws rather than returning zero totals.
        if (carrito.Count == 0) throw new ArgumentException("El carrito está vacío.");
        // 150 clamps to 100 (factor 0, everything free). -5 clamps to 0.
        decimal gPct = Math.Clamp(descuentoGlobalPct, 0m, 100m);
        decimal factor = 1m - gPct / 100m;

        var lineas = new List<LineaCalculada>(carrito.Count);
        foreach (var l in carrito)
        {
            // Zero or negative quantities are rejected, so returns cannot enter as negative lines.
            if (l.Cantidad <= 0) throw new ArgumentException($"Cantidad inválida en \"{l.Descripcion}\".");
            if (l.Precio < 0) throw new ArgumentException($"Precio inválido en \"{l.Descripcion}\".");
            decimal pct = Math.Clamp(l.DescuentoPct, 0m, 100m);
            // Price 100 with a 10 % line discount and a 5 % global discount gives 100 × 0.9 × 0.95
            // = 85.5, kept unrounded.
            decimal precioNeto = l.Precio * (1m - pct / 100m) * factor;
            // Redondeo a 2 decimales, POR LÍNEA, ANTES de sumar: el detalle impreso
            // y los totales casan al centavo.
            decimal lineaBase = R2(precioNeto * l.Cantidad);
            // Tax comes from the unrounded net amount, not from the rounded base.
            decimal lineaImp = R2(precioNeto * l.Cantidad * (l.ImpuestoPct / 100m));
            // The discount amount covers both discounts: 100.00 − 85.50 = 14.50.
            lineas.Add(new LineaCalculada(l, precioNeto, lineaBase, R2(l.Precio * l.Cantidad) - lineaBase, lineaImp, lineaBase + lineaImp));
        }
        decimal baseSum = lineas.Sum(x => x.Base);
        decimal impSum = lineas.Sum(x => x.Impuesto);
        // Tasa throws for any rate other than 0, 16 or 18. An unsupported line fails the whole
        // call here, after the lines are built.
        return new TotalesVenta(
            lineas,
            SubtotalBruto: lineas.Sum(x => R2(x.Origen.Precio * x.Origen.Cantidad)), Descuento: lineas.Sum(x => x.DescuentoMonto),
            Subtotal: baseSum, Itbis: impSum, Total: baseSum + impSum,
            GravadoI1: Suma(x => Tasa(x) == Tasa18, x => x.Base), ItbisI1: Suma(x => Tasa(x) == Tasa18, x => x.Impuesto),
            GravadoI2: Suma(x => Tasa(x) == Tasa16, x => x.Base), ItbisI2: Suma(x => Tasa(x) == Tasa16, x => x.Impuesto),
            Exento: Suma(x => Tasa(x) == Exenta, x => x.Base));
        decimal Suma(Func<LineaCalculada, bool> m, Func<LineaCalculada, decimal> v) => lineas.Where(m).Sum(v);
    }

    /// <summary>Grupo de ITBIS de una línea según su ImpuestoPct: 18 %, 16 % o exento (0 %);
    /// cualquier otro porcentaje se rechaza.</summary>
    public static int Tasa(LineaCalculada l) => l.Origen.ImpuestoPct switch
    {
        0m => Exenta,
        16m => Tasa16,
        18m => Tasa18,
        _ => throw new ArgumentException($"Tasa de ITBIS no soportada ({l.Origen.ImpuestoPct} %) en \"{l.Origen.Descripcion}\".")
    };
}
