namespace SytaNor.Core.Sincronizacion;

/// <summary>
/// Payload para sincronizar cotizaciones pendientes con el servidor.
/// </summary>
public sealed record CotizacionSubida(
    string Uuid,
    string Numero,
    string Estado,
    long? ErpId,
    long? ClienteId = null,
    long? UserId = null,
    DateTimeOffset? Fecha = null,
    DateTimeOffset? ValidoHasta = null,
    string? Nota = null,
    decimal? Subtotal = null,
    decimal? Descuento = null,
    decimal? Itbis = null,
    decimal? Total = null,
    List<LineaSubida>? Lineas = null);
