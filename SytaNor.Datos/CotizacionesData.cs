using SytaNor.Core;
using Microsoft.Data.Sqlite;

namespace SytaNor.Datos;

/// <summary>
/// Cantidad de ventas y total de una hora del día.
/// </summary>
public sealed record VentaHora(int Hora, int Ventas, decimal Total);

/// <summary>
/// Producto con su cantidad vendida en el período.
/// </summary>
public sealed record ProductoVendido(long ProductoId, string Descripcion,
    decimal Cantidad, bool EsPesado);

/// <summary>
/// Producto con poco stock.
/// </summary>
public sealed record ProductoPorAcabarse(long ProductoId, string Descripcion, decimal Stock);

/// <summary>
/// Cotización en su forma plana (la cabecera, sin líneas).
/// </summary>
public sealed record CotizacionLocal(
    string Uuid,
    string Numero,
    string Origen,
    long? ErpId,
    string? ErpNumero,
    long? ClienteId,
    string? ClienteNombre,
    DateTimeOffset Fecha,
    DateTimeOffset ValidoHasta,
    string Nota,
    string Estado,
    long UserId,
    string Usuario,
    decimal Subtotal,
    decimal Descuento,
    decimal Itbis,
    decimal Total,
    string Pantalla,
    DateTimeOffset? AprobadaEn,
    string? FacturaUuid,
    DateTimeOffset? SincronizadoEn,
    string? SyncError)
{
    /// <summary>
    /// Vencida compares Estado to these values with exact, case-sensitive equality, so stored
    /// states must use this spelling.
    /// </summary>
    public const string Borrador = "BORRADOR";
    public const string Aprobada = "APROBADA";
    /// <summary>
    /// Facturada and Rechazada never count as Vencida. Only Borrador and Aprobada expire, and only
    /// once ValidoHasta's date is before today's, so a quotation valid until the 10th expires on
    /// the 11th.
    /// </summary>
    public const string Facturada = "FACTURADA";
    public const string Rechazada = "RECHAZADA";

    /// <summary>True si está vencida y todavía es facturable.</summary>
    public bool Vencida => (Estado == Borrador || Estado == Aprobada)
                           && ValidoHasta.Date < DateTimeOffset.Now.Date;
}
