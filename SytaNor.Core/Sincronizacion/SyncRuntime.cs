using System.Text.Json;

namespace SytaNor.Core.Sincronizacion;

/// <summary>Resultado por agregado del drenado (paridad Python <c>lote["turnos"]</c>).</summary>
public sealed record ResultadoLote(
    Dictionary<string, ResultadoElemento> Turnos,
    Dictionary<string, ResultadoElemento> Movimientos,
    Dictionary<string, ResultadoElemento> Ventas,
    Dictionary<string, ResultadoElemento> Cierres,
    Dictionary<string, ResultadoElemento>? Devoluciones = null,
    Dictionary<string, ResultadoElemento>? Clientes = null,
    Dictionary<string, ResultadoElemento>? Autorizaciones = null,
    Dictionary<string, ResultadoElemento>? Cotizaciones = null);

/// <summary>Inputs para <c>cierre.v1</c> (paridad Python <c>payload_cierre</c>).</summary>
public sealed record CierrePendiente(
    SytaNor.Core.Ventas.Turno Turno,
    DateTimeOffset CerradoEn,
    decimal? Contado,
    decimal Esperado,
    int Ventas,
    decimal Total,
    int Devoluciones = 0);

/// <summary>Donde el agente lee y marca lo pendiente de subir (paridad Python <c>_pendientes_*</c> / <c>_marcar_*</c>).</summary>
public interface IAlmacenSubida
{
    IReadOnlyList<SytaNor.Core.Ventas.Turno> TurnosPorSubir();
    IReadOnlyList<SytaNor.Core.Ventas.MovimientoCaja> MovimientosPorSubir();
    /// <summary>
    /// Sales and returns are the only reads that take a limit. Every other aggregate is returned
    /// without one.
    /// </summary>
    IReadOnlyList<SytaNor.Core.Ventas.VentaLocal> VentasPorSubir(int limite);
    IReadOnlyList<SytaNor.Core.Ventas.DevolucionLocal> DevolucionesPorSubir(int limite);
    IReadOnlyList<CierrePendiente> CierresPorSubir();
    IReadOnlyList<ClienteSubida> ClientesPorSubir();
    IReadOnlyList<AutorizacionSubida> AutorizacionesPorSubir();
    /// <summary>
    /// The default body returns an empty list, so a store that does not override it never offers
    /// quotes for upload and needs no change.
    /// </summary>
    IReadOnlyList<CotizacionSubida> CotizacionesPorSubir();
    int PendientesDeSubir();
    /// <summary>
    /// The tipo and uuid together name the element being marked. Detalle is optional and defaults
    /// to null.
    /// </summary>
    void MarcarSubido(string tipo, string uuid, string? detalle = null);
    void ErrorDeSubida(string tipo, string uuid, string mensaje);
    /// <summary>Paridad Python <c>_muebleria_venta</c>: envío de muebles asociable a la venta vía su
    /// <c>Referencia</c> (= uuid; <c>null</c> si no lo tiene). Almacén sin muebles → <c>null</c>.</summary>
    JsonElement? MuebleriaDeVenta(string ventaUuid);
}
