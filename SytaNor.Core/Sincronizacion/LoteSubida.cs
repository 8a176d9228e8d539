namespace SytaNor.Core.Sincronizacion;

/// <summary>
/// Lote de subida: turnos + movimientos + ventas + cierres + devoluciones +
/// clientes + autorizaciones + cotizaciones.
/// </summary>
public sealed record LoteSubida(
    List<TurnoSubida> Turnos,
    List<MovimientoSubida> Movimientos,
    List<VentaSubida> Ventas,
    List<CierreSubida> Cierres,
    List<DevolucionSubida>? Devoluciones = null,
    List<ClienteSubida>? Clientes = null,
    List<AutorizacionSubida>? Autorizaciones = null,
    List<CotizacionSubida>? Cotizaciones = null)
{
    /// <summary>Verdadero si no hay nada que subir.</summary>
    public bool Vacio => Turnos.Count + Movimientos.Count + Ventas.Count + Cierres.Count +
                         (Devoluciones?.Count ?? 0) + (Clientes?.Count ?? 0) +
                         (Autorizaciones?.Count ?? 0) + (Cotizaciones?.Count ?? 0) == 0;
}
