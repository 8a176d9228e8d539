/*
 * Declares three immutable positional records holding the fields of a return, a shift close and an
 * authorization, each identified by a Uuid string.
 */
using System.Text.Json;

namespace SytaNor.Core.Sincronizacion;

/// <summary>
/// Lineas is a List, so record equality compares it by reference, not by its items.
/// </summary>
public sealed record DevolucionSubida(
    string Uuid, string TurnoUuid, string Numero, string Encf,
    DateTimeOffset Fecha, long UserId, string FacturaEncf, string Motivo,
    decimal Subtotal, decimal Itbis, decimal Total,
    string Reembolso, string ReembolsoReferencia,
    List<LineaSubida> Lineas, string Xml,
    string CodigoSeguridad, string FechaFirma, string UrlQr);

/// <summary>
/// Contado is nullable but Esperado is not; Devoluciones is 0 when the caller omits it.
/// </summary>
public sealed record CierreSubida(
    string Uuid, DateTimeOffset CerradoEn, decimal? Contado, decimal Esperado,
    int Ventas, decimal Total, int Devoluciones = 0);

public sealed record AutorizacionSubida(
    string Uuid, string Accion, long? CajeroId, long SupervisorId,
    string? Referencia, string? Detalle, string? TurnoUuid, DateTimeOffset Fecha);
