namespace SytaNor.Core.Api;

/// <summary>Linea de una cotizacion leida del ERP.</summary>
public sealed record LineaCotizacionErp(
    long? ProductoId, string? Codigo, string Descripcion,
    decimal Cantidad, decimal Precio, decimal Descuento, decimal Impuesto, decimal Total);

/// <summary>Cotizacion leida del ERP.</summary>
public sealed record CotizacionErp(
    long Id, string Uuid, string Numero, string Fecha, string ValidoHasta, bool Vencida,
    ClienteRef? Cliente, string? Nota, decimal Subtotal, decimal Descuento, decimal Itbis,
    decimal Total, List<LineaCotizacionErp> Lineas);

/// <summary>Lista de cotizaciones leidas del ERP.</summary>
public sealed record ListaCotizacionesErp(List<CotizacionErp> Cotizaciones);
