using System.Globalization;
using System.Text.Json;
using SytaNor.Core.Api;
using SytaNor.Core.Ventas;

namespace SytaNor.Core.Sincronizacion;

/// <summary>
/// El puente entre el almacén del POS y K-ERP: arma un <see cref="LoteSubida"/>
/// con lo que no se ha subido, lo manda y anota el resultado de cada
/// documento.
/// </summary>
public sealed class SubidaVentas
{
    /// <summary>Los tipos de elemento, en el orden en que se reportan después.</summary>
    public static readonly string[] TiposElemento =
        ["cliente", "turno", "movimiento", "venta", "devolucion", "cierre", "autorizacion",
            "cotizacion"];

    private readonly IAlmacenSubida _almacen;
    private readonly int _ventasPorLote;

    /// <summary>Resultado de una subida.</summary>
    /// <param name="Subidos">Cuántos quedaron listos en esta pasada.</param>
    /// <param name="ConError">Cuántos no se subieron.</param>
    /// <param name="Pendientes">Cuántos quedan pendientes al terminar.</param>
    /// <param name="UltimoError">El último error de la pasada, o null.</param>
    public sealed record Resultado(int Subidos, int ConError, int Pendientes,
        string UltimoError);

    /// <param name="ventasPorLote">
    /// El tope de ventas por petición.
    /// </param>
    public SubidaVentas(IAlmacenSubida almacen, int ventasPorLote = 25)
    {
        _almacen = almacen;
        _ventasPorLote = ventasPorLote;
    }

    /// <summary>Cuántos documentos locales no se han subido.</summary>
    public int Pendientes() => _almacen.PendientesDeSubir();

    /// <summary>Arma el lote de lo pendiente.</summary>
    public LoteSubida ArmarLote()
    {
        // Only sales and returns are capped by _ventasPorLote. They are read once here and reused
        // both for their lists and for the closing check.
        IReadOnlyList<VentaLocal> ventasLocales = _almacen.VentasPorSubir(_ventasPorLote);
        IReadOnlyList<DevolucionLocal> devolucionesLocales = _almacen.DevolucionesPorSubir(_ventasPorLote);
        // Closings are only included when this read found no pending sales and no pending returns.
        // A closing therefore waits for the rounds that drain those first.
        return new LoteSubida(
            _almacen.TurnosPorSubir()
                .Select(t => new TurnoSubida(t.Uuid, t.UserId, t.AbiertoEn, t.Fondo)).ToList(),
            _almacen.MovimientosPorSubir().Select(m => new MovimientoSubida(
                    m.Uuid, m.TurnoUuid, m.Tipo, m.Monto, m.Descripcion, m.UserId, m.Fecha))
                .ToList(),
            ventasLocales.Select(v =>
            {
                var venta = Venta(v);
                return venta with
                {
                    Muebleria = _almacen.MuebleriaDeVenta(v.Uuid) is { } mb ? mb : venta.Muebleria,
                };
            }).ToList(),
            ventasLocales.Count + devolucionesLocales.Count == 0
                ? _almacen.CierresPorSubir().Select(c => new CierreSubida(c.Turno.Uuid, c.CerradoEn,
                    c.Contado, c.Esperado, c.Ventas, c.Total, c.Devoluciones)).ToList()
                : [],
            // Se usan las ya leídas, no se vuelven a leer
            devolucionesLocales.Select(Devolucion).ToList(),
            _almacen.ClientesPorSubir().ToList(),
            _almacen.AutorizacionesPorSubir().ToList(),
            _almacen.CotizacionesPorSubir().ToList());
    }

    /// <summary>
    /// La venta local hecha el contrato que entiende K-ERP.
    /// </summary>
    public static VentaSubida Venta(VentaLocal v) => new(
        v.Uuid, v.TurnoUuid, v.Numero, v.Encf, v.Fecha, v.UserId, v.ClienteId,
        v.Totales.Subtotal, v.Totales.Descuento, v.Totales.Itbis, v.Totales.Total,
        v.Pagos.Saldo, v.Pagos.EstadoPago,
        [.. v.Totales.Lineas.Select(LineaSubida.De)],
        [.. v.Pagos.Pagos.Select(p => new PagoSubida(p.Key, p.Value,
            v.Referencias?.GetValueOrDefault(p.Key)))],
        v.Xml ?? (Comprobantes.SerieDe(v.Encf) == "E"
            ? throw new InvalidOperationException(
                $"La venta {v.Numero} no está firmada.") : null),
        v.CodigoSeguridad, v.FechaFirma, v.UrlQr,
        // sin tarjetas la lista va nula, no vacía
        v.Tarjetas is { Count: > 0 } tarjetas
            ? [.. tarjetas.Select(x => new TarjetaSubida(x.TarjetaId, x.FormaPagoId,
                x.Monto, x.Referencia))]
            : null);

    /// <summary>La devolución local hecha el contrato que entiende K-ERP.</summary>
    public static DevolucionSubida Devolucion(DevolucionLocal d) => new(
        d.Uuid, d.TurnoUuid, d.Numero, d.Encf, d.Fecha, d.UserId, d.Factura.Encf,
        d.Motivo, d.Totales.Subtotal, d.Totales.Itbis, d.Totales.Total,
        d.Reembolso, d.ReembolsoReferencia,
        [.. d.Totales.Lineas.Select(l => new LineaSubida(
            l.ProductoId, l.Descripcion, l.Cantidad, l.Precio, l.Descuento, l.Impuesto,
            l.Total, l.PresentacionId, l.Presentacion,
            l.PresentacionId is null ? null : l.Factor,
            l.PresentacionId is null ? null
                : l.UnidadMedida.ToString(CultureInfo.InvariantCulture)))],
        d.Xml ?? (Comprobantes.SerieDe(d.Encf) == "E"
            ? throw new InvalidOperationException(
                $"La devolución {d.Numero} no está firmada.") : null),
        d.CodigoSeguridad, d.FechaFirma, d.UrlQr);

    /// <summary>Manda lo pendiente a K-ERP y anota el resultado de cada documento.</summary>
    public async Task<Resultado> SubirAsync(BrariVikCliente api, CancellationToken ct = default)
    {
        int subidos = 0, errores = 0;
        string? ultimo = null;
        // At most 40 rounds. Each round rebuilds the batch from the store, so only what is still
        // pending after the previous marks is sent again.
        for (int vuelta = 0; vuelta < 40; vuelta++)
        {
            LoteSubida lote = ArmarLote();
            if (lote.Vacio) break;
            ResultadoLote r = await api.SincronizarAsync(lote, ct);
            int buenos = 0;
            // The order of TiposElemento must match the index switch below (0 is clients, 7 is
            // quotes). Reordering either one would file results under the wrong type.
            for (int i = 0; i < TiposElemento.Length; i++)
            {
                string tipo = TiposElemento[i];
                // Null maps for clients, returns, authorizations and quotes are treated as empty.
                // The other four maps are used as returned.
                ReadOnlySpan<Dictionary<string, ResultadoElemento>> resultados = i switch
                {
                    0 => [r.Clientes ?? new Dictionary<string, ResultadoElemento>()],
                    1 => [r.Turnos],
                    2 => [r.Movimientos],
                    3 => [r.Ventas],
                    4 => [r.Devoluciones ?? new Dictionary<string, ResultadoElemento>()],
                    5 => [r.Cierres],
                    6 => [r.Autorizaciones ?? new Dictionary<string, ResultadoElemento>()],
                    _ => [r.Cotizaciones ?? new Dictionary<string, ResultadoElemento>()],
                };
                foreach (var dicc in resultados)
                foreach (var (uuid, s) in dicc)
                {
                    if (s.Ok)
                    {
                        // This is the value stored with the upload mark. For a client it is the id
                        // in invariant form. For a quote it is id and number, so Id 12 and Numero
                        // 7 give "12|7". For anything else it is the "estado" text when Ecf is a
                        // JSON object, otherwise null.
                        string? detalle = tipo == "cliente" ? s.Id?.ToString(CultureInfo.InvariantCulture)
                            : tipo == "cotizacion" ? $"{s.Id}|{s.Numero}"
                            : s.Ecf is { ValueKind: JsonValueKind.Object } e
                              && e.TryGetProperty("estado", out JsonElement est)
                                ? est.GetString() : null;
                        _almacen.MarcarSubido(tipo, uuid, detalle);
                        subidos++;
                        buenos++;
                    }
                    else
                    {
                        _almacen.ErrorDeSubida(tipo, uuid,
                            $"{s.Codigo}: {s.Mensaje}");
                        // Only the last reported failure across all rounds is kept. The
                        // missing-quote errors below never set it.
                        ultimo = $"{s.Codigo}: {s.Mensaje}";
                        // This counts failures per round, not distinct documents.
                        errores++;
                    }
                }
            }
            // Una cotización sin respuesta queda con error para reintentarse
            foreach (var c in lote.Cotizaciones ?? [])
                if (r.Cotizaciones?.ContainsKey(c.Uuid) != true)
                {
                    // A quote that was sent but is absent from the reply counts as an error, even
                    // when the reply has no quote map at all.
                    _almacen.ErrorDeSubida("cotizacion", c.Uuid, "SIN_RESPUESTA: K-ERP no "
                        + "recibió la cotización (¿el ERP está actualizado?). Se reintentará.");
                    errores++;
                }
            // A round that marks nothing as uploaded ends the loop, so failures alone never cause
            // another round.
            if (buenos == 0) break;
        }
        // Pending is read again from the store after the last round.
        return new Resultado(subidos, errores, _almacen.PendientesDeSubir(), ultimo);
    }
}
