namespace SytaNor.Core.Ventas;

/// <summary>
/// Una línea de una venta seleccionada para su devolución.
/// </summary>
/// <param name="ProductoId">Id del producto en el catálogo SYTANOR.</param>
/// <param name="Descripcion">Descripción de la línea.</param>
/// <param name="Cantidad">Cantidad devuelta.</param>
/// <param name="Precio">Precio unitario.</param>
/// <param name="Descuento">Descuento de la línea.</param>
/// <param name="Impuesto">Impuesto de la línea.</param>
/// <param name="Total">Total de la línea.</param>
/// <param name="PresentacionId">Id de la presentación o empaque del producto.</param>
/// <param name="Presentacion">Nombre de la presentación o empaque del producto.</param>
/// <param name="Factor">Factor de conversión entre el empaque y la unidad base.</param>
/// <param name="UnidadMedida">Código de unidad de medida del catálogo DGII.</param>
public sealed record LineaDevuelta(
    long? ProductoId,
    string Descripcion,
    decimal Cantidad,
    decimal Precio,
    decimal Descuento,
    decimal Impuesto,
    decimal Total,
    long? PresentacionId = null,
    string? Presentacion = null,
    decimal Factor = 1,
    int UnidadMedida = 43)
{
    /// <summary>Base gravable de la línea, con el ITBIS excluido del total.</summary>
    public decimal Base => Total - Impuesto;

    /// <summary>Descripción con la presentación entre paréntesis cuando existe.</summary>
    public string DescripcionVista => string.IsNullOrEmpty(Presentacion)
        ? Descripcion
        : $"{Descripcion} ({Presentacion})";
}

/// <summary>
/// Totales recalculados a partir de las líneas seleccionadas en una devolución.
/// </summary>
/// <param name="Lineas">Líneas que participan en el cálculo.</param>
public sealed record TotalesDevolucion(IReadOnlyList<LineaDevuelta> Lineas)
{
    /// <summary>Subtotal sin ITBIS de las líneas.</summary>
    public decimal Subtotal => Lineas.Sum(l => l.Base);

    /// <summary>Monto total de ITBIS de las líneas.</summary>
    public decimal Itbis => Lineas.Sum(l => l.Impuesto);

    /// <summary>Total a reembolsar.</summary>
    public decimal Total => Lineas.Sum(l => l.Total);
}
