namespace SytaNor.Core.Ventas;

/// <summary>Línea tal como se teclea en caja.</summary>
public sealed record LineaSolicitud(long? ProductoId, decimal Cantidad, decimal DescuentoPct = 0,
    string? Descripcion = null, decimal? Precio = null, decimal? ImpuestoPct = null,
    string? Detalle = null,
    long? PresentacionId = null,
    int? Nivel = null);

/// <summary>
/// Datos de una venta tal como la arma la caja: líneas, descuento global, cliente, pagos y tarjetas.
/// </summary>
public sealed record SolicitudVenta(IReadOnlyList<LineaSolicitud> Lineas, decimal DescuentoGlobalPct,
    long? ClienteId, IReadOnlyDictionary<long, decimal> Pagos, long UserId, IReadOnlyDictionary<long, string>? Referencias = null,
    string? Uuid = null, string? Tipo = null,
    IReadOnlyList<PagoTarjeta>? Tarjetas = null,
    bool SinValidarExistencia = false);

/// <summary>Rechazo de una venta (datos incompletos, caja cerrada, error de la API o del firmador).</summary>
public sealed class VentaException(string mensaje) : Exception(mensaje);
