using System.Text.Json.Nodes;

namespace SytaNor.Core.Ventas;

/// <summary>
/// La venta cobrada tal como la guarda la caja: montos, pagos, e-CF y,
/// una vez firmada, la firma en XML.
/// </summary>
public sealed record VentaLocal(
    string Uuid,
    string TurnoUuid,
    string Numero,
    string? Encf,
    DateTimeOffset Fecha,
    long UserId,
    long? ClienteId,
    string? ClienteNombre,
    string? ClienteRnc,
    TotalesVenta Totales,
    ResultadoPagos Pagos,
    decimal DescuentoGlobalPct,
    string Estado,
    JsonObject Documento,
    string? Xml = null,
    string? CodigoSeguridad = null,
    string? FechaFirma = null,
    string? UrlQr = null,
    bool EsResumen = false,
    IReadOnlyDictionary<long, string>? Referencias = null,
    IReadOnlyList<PagoTarjeta>? Tarjetas = null
)
{
    /// <summary>Venta registrada que a&uacute;n no tiene firma.</summary>
    public const string PendienteFirma = "PENDIENTE_FIRMA";

    /// <summary>Venta ya firmada.</summary>
    public const string Firmada = "FIRMADA";

    /// <summary>Quedó saldo a crédito del cliente (misma regla que la factura de origen).</summary>
    public bool EsCredito => Pagos.Saldo > 0.05m;
}
