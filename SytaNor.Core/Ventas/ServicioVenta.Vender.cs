/*
 * Turns a sale request into a numbered, stored sale. VenderAsync checks the register and the
 * shift, prices the cart with the same calculation as Cotizar, nets the payments, and enforces the
 * stock, customer and consumer-invoice rules. Only then does RegistrarVenta assign the number.
 * Electronic types get an ECF document and go through FirmarAsync, while traditional types get a
 * minimal document and are stored as signed.
 */
using System.Text.Json.Nodes;
using SytaNor.Core.Abstracciones;
using SytaNor.Core.Api;
using SytaNor.Core.Firma;

namespace SytaNor.Core.Ventas;

public sealed partial class ServicioVenta
{
    /// <summary>Cobra: número DGII + documento + registro de la venta. Si la firma
    /// falla la venta queda PENDIENTE_FIRMA y se reintenta después; el número es válido igual.</summary>
    public async Task<VentaLocal> VenderAsync(SolicitudVenta s, CancellationToken ct = default)
    {
        NoRevocada();
        var turno = _ventas.TurnoAbierto() ?? throw new VentaException("Abra un turno antes de vender.");
        if (s.Lineas.Count == 0) throw new VentaException("El carrito está vacío.");

        var b = Config();
        var tasas = Tasas();
        var formas = FormasPago();
        var tipo = TipoPedido(s.Tipo, s.ClienteId);
        var electronica = Comprobantes.EsElectronico(tipo);
        // The certificate is read only for electronic types. Its emisor supplies the RNC and
        // business name for both the document and the signature.
        var cert = electronica ? (_local.LeerCertificado()
            ?? throw new VentaException("Esta caja no tiene certificado digital. Conéctese a internet y sincronice.")) : null;

        TotalesVenta tot;
        ResultadoPagos pagos;
        IReadOnlyList<PagoTarjeta>? tarjetas;
        // An ArgumentException from pricing, payment netting or card detail is rethrown as
        // VentaException, so callers handle one error type.
        try
        {
            tot = CalculoVenta.Calcular(Carrito(s.Lineas, tasas, Comprobantes.EsExento(tipo),
                                                NivelPrecio(s.ClienteId)), s.DescuentoGlobalPct);
            if (tot.Total <= 0m) throw new VentaException("La venta debe ser mayor que cero.");
            pagos = DistribucionPagos.Netear(s.Pagos, tot.Total, formas);
            ValidarPagoConNota(s, formas);
            tarjetas = DetalleTarjetas(s, pagos, b);
        }
        catch (ArgumentException ex) { throw new VentaException(ex.Message); }

        // Runs only when the register blocks sales without stock and the request does not opt out.
        // It checks the priced lines, summing quantity times factor per product.
        if (BloquearSinExistencia() && !s.SinValidarExistencia)
            ValidarExistencia(tot);

        var cliente = s.ClienteId is long cid ? _ventas.Cliente(cid)
                      ?? throw new VentaException("El cliente no existe en esta caja.") : null;
        // A credit portion needs a customer. An unknown customer id has already failed in the
        // lookup above.
        if (pagos.Credito > 0m && cliente == null)
            throw new VentaException("Una venta a crédito necesita un cliente.");

        var impedimento = Comprobantes.Impedimento(tipo, cliente);
        if (impedimento != null) throw new VentaException(impedimento);

        // Consumo final desde RD$250,000 exige identificar al comprador.
        if (Comprobantes.EsConsumo(tipo) && tot.Total >= TopeConsumoSinIdentificar &&
            string.IsNullOrWhiteSpace(cliente?.RncCedula))
            throw new VentaException("Desde RD$250,000 la factura de consumo debe identificar al comprador (RNC o cédula).");

        var prefijo = string.IsNullOrWhiteSpace(b.Caja.Prefijo) ? "K" : b.Caja.Prefijo!;
        // The time is taken once, so the sale and its ECF issue date share the same business-time
        // instant.
        var fecha = Ahora();
        // RegistrarVenta supplies the number, eNCF and sequence expiry through n, so the
        // VentaLocal and its document are built only after the number exists. A Uuid from the
        // request is reused, which lets it match a credit-note reservation made under that id.
        var v = _ventas.RegistrarVenta(tipo, prefijo, n =>
            new VentaLocal(s.Uuid ?? Guid.NewGuid().ToString(), turno.Uuid, n.Numero, n.Encf, fecha,
                s.UserId, cliente?.Id, cliente?.NombreFiscal, cliente?.RncCedula, tot, pagos,
                s.DescuentoGlobalPct, electronica ? VentaLocal.PendienteFirma : VentaLocal.Firmada,
                electronica
                    ? DocumentoEcf.Construir(new DatosEcf(n.Encf, DateOnly.FromDateTime(fecha.DateTime),
                        cert!.Emisor.Rnc, cert.Emisor.RazonSocial, b.Empresa?.Direccion ?? "N/D",
                        RncComprador: cliente?.RncCedula, NombreComprador: cliente?.NombreFiscal,
                        Totales: tot, EsCredito: pagos.Saldo > 0.005m, FechaVencimientoSecuencia: n.VencimientoSecuencia,
                        TipoIngresos: "01", Servicios: _ventas.ProductosServicio(tot.Lineas.Select(l => l.Origen.ProductoId).OfType<long>())))
                    : DocumentoTradicional(n.VencimientoSecuencia),
                Referencias: s.Referencias, Tarjetas: tarjetas));

        // Las ventas tradicionales no se firman: ya salió su número y queda
        // FIRMADA al instante. ECF sí firma, y si falla queda pendiente.
        return electronica ? await FirmarAsync(v, cert!.Emisor, ct) : v;
    }

    /// <summary>Valida el aporte por tarjeta y lo arma. Null cuando no lo usó esta venta.
    /// Las tarjetas cubren SOLO lo cobrado con tarjeta y se validan contra la
    /// distribución ya neteada.</summary>
    private static IReadOnlyList<PagoTarjeta>? DetalleTarjetas(SolicitudVenta s,
        ResultadoPagos pagos, Bootstrap b)
    {
        // Returns null when the request has no card detail. A request where every amount is zero
        // also ends as null after the filter below.
        if (s.Tarjetas is not { Count: > 0 }) return null;
        if (!b.Caja.DetalleTarjetas)
            throw new ArgumentException("Esta caja no cobra con detalle por tarjeta.");

        var catalogo = (b.Tarjetas ?? []).ToDictionary(t => t.Id);
        var limpio = new List<PagoTarjeta>();
        foreach (var t in s.Tarjetas.Where(t => t.Monto > 0m))
        {
            if (!catalogo.TryGetValue(t.TarjetaId, out var def))
                throw new ArgumentException("Una de las tarjetas ya no está configurada. Sincronice la caja.");
            limpio.Add(new PagoTarjeta(def.Id, def.Nombre, def.FormaPagoId, CalculoVenta.R2(t.Monto),
                string.IsNullOrWhiteSpace(t.Referencia) ? null : t.Referencia.Trim()));
        }

        // The rounded card amounts, summed per payment form, must equal the netted amount for that
        // form exactly. For example, cards of 300 and 200 on one form need 500 netted there.
        foreach (var g in limpio.GroupBy(t => t.FormaPagoId))
            if (g.Sum(t => t.Monto) != pagos.Pagos.GetValueOrDefault(g.Key))
                throw new ArgumentException("El detalle por tarjeta no cuadra con lo cobrado con tarjeta.");

        return limpio.Count == 0 ? null : limpio;
    }

    /// <summary>
    /// Builds the ECF.Encabezado.IdDoc path that FirmarAsync reads, turning the expiry from
    /// yyyy-MM-dd into dd-MM-yyyy. A value that cannot be parsed leaves IdDoc empty.
    /// </summary>
    private static JsonObject DocumentoTradicional(string vencimiento)
    {
        var documento = new JsonObject();
        if (DateOnly.TryParseExact(vencimiento, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, default, out var fecha))
            documento["FechaVencimientoSecuencia"] = fecha.ToString("dd-MM-yyyy",
                System.Globalization.CultureInfo.InvariantCulture);
        return new JsonObject
        {
            ["Tradicional"] = true,
            ["ECF"] = new JsonObject { ["Encabezado"] = new JsonObject { ["IdDoc"] = documento } },
        };
    }
}
