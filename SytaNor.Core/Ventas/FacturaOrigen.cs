namespace SytaNor.Core.Ventas;

/// <summary>
/// Una línea de la factura original tal como se cargó para devolver, con la
/// cantidad vendida y lo que ya se había devuelto de ella.
/// </summary>
public sealed record LineaFacturaOrigen(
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
    decimal Factor = 1m,
    int UnidadMedida = 43)
{
    /// <summary>Descripción a mostrar en el carrito de devolución: ayuda a distinguir líneas del mismo producto según la presentación.</summary>
    public string DescripcionVista => string.IsNullOrEmpty(Presentacion) ? Descripcion : $"{Descripcion} ({Presentacion})";
}

/// <summary>
/// El contexto de una factura original localizada para devolver, junto con
/// sus líneas y lo que ya se había devuelto.
/// </summary>
public sealed record FacturaOrigen(
    string Encf,
    string Numero,
    DateOnly Fecha,
    long? ClienteId,
    string? ClienteNombre,
    string? ClienteRnc,
    decimal Total,
    decimal Devuelto,
    IReadOnlyList<LineaFacturaOrigen> Lineas,
    bool EsLocal,
    bool EsCredito = false)
{
    /// <summary>Lo que todavía cabe devolver de esta factura.</summary>
    public decimal PorDevolver => Total - Devuelto;
}
