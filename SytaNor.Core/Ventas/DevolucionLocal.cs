using System.Text.Json.Nodes;

namespace SytaNor.Core.Ventas;

/// <summary>
/// Nota de crédito hecha en la caja, guardada en SQLite igual que la venta
/// de la que proviene: lleva NCF, turno y fecha propios, sin tocar la venta
/// original.
/// </summary>
public sealed record DevolucionLocal(
    string Uuid,
    string TurnoUuid,
    string Numero,
    string Encf,
    DateTimeOffset Fecha,
    long UserId,
    FacturaOrigen Factura,
    string Motivo,
    string Reembolso,
    string? ReembolsoReferencia,
    TotalesDevolucion Totales,
    string Estado,
    JsonObject Documento,
    string? Xml = null,
    string? CodigoSeguridad = null,
    string? FechaFirma = null,
    string? UrlQr = null)
{
    /// <summary>
    /// The refund methods a return can use, written as upper-case codes.
    /// </summary>
    public static readonly string[] Reembolsos = ["EFECTIVO", "TARJETA", "CREDITO"];
}

/// <summary>
/// Indice points to a line of the original invoice, and Cantidad is how much of that line is
/// returned.
/// </summary>
public sealed record LineaADevolver(int Indice, decimal Cantidad);

public sealed record SolicitudDevolucion(
    FacturaOrigen Factura,
    IReadOnlyList<LineaADevolver> Lineas,
    string Motivo,
    string Reembolso,
    string? ReembolsoReferencia,
    long UserId,
    string? TipoNota = null);
