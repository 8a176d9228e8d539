using System.Text.Json;

namespace SytaNor.Core.Sincronizacion;

/// <summary>
/// DTO de salida para sincronización: una venta completa y lista para
/// serializar.
/// </summary>
public sealed record VentaSubida(
    string Uuid,
    string TurnoUuid,
    string Numero,
    string Encf,
    DateTimeOffset Fecha,
    long UserId,
    long? ClienteId,
    decimal Subtotal,
    decimal Descuento,
    decimal Itbis,
    decimal Total,
    decimal Saldo,
    string EstadoPago,
    List<LineaSubida> Lineas,
    List<PagoSubida> Pagos,
    string Xml,
    string CodigoSeguridad,
    string FechaFirma,
    string UrlQr,
    List<TarjetaSubida>? Tarjetas = null,
    JsonElement? Muebleria = null);

/// <summary>
/// Una venta con tarjeta dentro del sobre de sincronización.
/// </summary>
public sealed record TarjetaSubida(
    long TarjetaId,
    long FormaPagoId,
    decimal Monto,
    string? Referencia);
