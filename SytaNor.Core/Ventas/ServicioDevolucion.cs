using System.Text.Json.Nodes;

namespace SytaNor.Core.Ventas;

/// <summary>
/// Devoluciones de facturas. Busca la factura origen en esta caja o en el servidor y prorratea las líneas
/// devueltas. Luego registra la nota de crédito y firma las que son electrónicas.
/// </summary>
public sealed class ServicioDevolucion(ServicioVenta ventas, IAlmacenVentas almacen, Firma.IFirmador firmador,
    Func<Api.BrariVikCliente?> api)
{
    /// <summary>Lo mínimo que debe escribir para explicar la devolución.</summary>
    public const int MinMotivo = 5;

    /// <summary>
    /// Trae la factura origen. Primero busca en lo que vendió esta caja. Si no está y hay conexión, pregunta
    /// al servidor. Sin conexión y fuera de la caja, no se puede.
    /// </summary>
    public async Task<FacturaOrigen> BuscarFacturaAsync(string texto, CancellationToken ct = default)
    {
        // Input is trimmed and upper-cased so the same text is used for the local and the server
        // search. Anything under 4 characters is rejected before either lookup.
        texto = texto.Trim().ToUpperInvariant();
        if (texto.Length < 4) throw new VentaException("Escriba el e-NCF o el número de la factura.");

        // This till's own sales are found first, so they can be returned without a connection.
        var local = almacen.FacturaLocal(texto);
        if (local is not null) return local;

        // A null client means there is no server to ask.
        var servidor = api() ?? throw new VentaException("Esa factura no es de esta caja y no hay conexión para buscarla en el servidor.");
        Api.FacturaRemota f;
        // Network failures get a fixed offline message. Any other API error passes its own message
        // to the cashier.
        try { f = await servidor.BuscarFacturaAsync(texto, ct); }
        catch (Api.BrariVikApiException ex) when (ex.EsDeRed) { throw new VentaException("Sin conexión: solo se pueden devolver ventas de esta caja."); }
        catch (Api.BrariVikApiException ex) { throw new VentaException(ex.Message); }

        // A missing or non-positive factor becomes 1. A presentation unit that is not a positive
        // integer gets a fixed fallback.
        return new FacturaOrigen(f.Encf, f.Numero,
            DateOnly.ParseExact(f.Fecha, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            f.Cliente?.Id, f.Cliente?.Nombre, f.Cliente?.RncCedula, f.Total, f.Devuelto,
            [.. f.Lineas.Select(l => new LineaFacturaOrigen(l.ProductoId, l.Descripcion, l.Cantidad, l.Devuelta,
                l.Precio, l.Descuento, l.Impuesto, l.Total,
                l.PresentacionId, l.Presentacion,
                l.Factor is > 0 ? l.Factor.Value : 1,
                int.TryParse(l.UnidadPresentacion, out var u) && u > 0 ? u : 43))],
            false, f.Credito);
    }

    /// <summary>
    /// Guarda la devolución y firma las electrónicas. Si la firma falla, la devolución queda guardada como
    /// pendiente (<c>PENDIENTE_FIRMA</c>) y se avisa para reintentarla.
    /// </summary>
    public async Task<DevolucionLocal> DevolverAsync(SolicitudDevolucion s, CancellationToken ct = default)
    {
        ventas.NoRevocada();
        var turno = ventas.TurnoAbierto() ?? throw new VentaException("Abra un turno antes de hacer una devolución.");

        if (string.IsNullOrWhiteSpace(s.Motivo) || s.Motivo.Trim().Length < MinMotivo)
            throw new VentaException("Indique el motivo de la devolución.");
        if (!DevolucionLocal.Reembolsos.Contains(s.Reembolso)) throw new VentaException("Forma de reembolso inválida.");
        if (s.Reembolso == "TARJETA" && string.IsNullOrWhiteSpace(s.ReembolsoReferencia))
            throw new VentaException("Indique la referencia del reverso a la tarjeta.");
        if (s.Factura.EsCredito && s.Reembolso != "CREDITO")
            throw new VentaException("La factura es a crédito: la devolución rebaja su saldo pendiente (reembolso \"Crédito a favor\").");
        if (s.Lineas.Count == 0) throw new VentaException("Seleccione qué devolver.");

        List<LineaDevuelta> lineas;
        try
        {
            // Only lines with a positive quantity are index-checked and prorated. An
            // ArgumentException from the index check or from Prorratear becomes a VentaException.
            lineas = [.. s.Lineas.Where(l => l.Cantidad > 0)
                .Select(l => l.Indice < 0 || l.Indice >= s.Factura.Lineas.Count ? throw new ArgumentException("Línea inválida.")
                    : DocumentoNotaCredito.Prorratear(s.Factura.Lineas[l.Indice], l.Cantidad))];
        }
        catch (ArgumentException ex) { throw new VentaException(ex.Message); }
        // This catches requests whose lines all had a zero or negative quantity.
        if (lineas.Count == 0) throw new VentaException("Seleccione qué devolver.");

        var totales = new TotalesDevolucion(lineas);
        // The 0.009 margin absorbs sub-cent rounding from prorating. For example, 100.005 against
        // 100.00 still passes.
        if (totales.Total > s.Factura.PorDevolver + 0.009m)
            throw new VentaException($"La devolución (RD$ {totales.Total:N2}) supera lo que queda por devolver de la factura (RD$ {s.Factura.PorDevolver:N2}).");

        // El documento de esta devolución se amarra a la serie de la factura. Una B admite la B04 tradicional
        // o la 34 electrónica, y una F solo su F04. Cualquier otra serie se devuelve con una 34.
        var serie = Comprobantes.SerieDe(s.Factura.Encf);
        // With no type chosen, an F invoice defaults to F04 and every other series to 34.
        var tipoNota = s.TipoNota ?? (serie == "F" ? Comprobantes.NotaInterna : Comprobantes.NotaElectronica);
        var notaAdmitida = serie switch
        {
            "B" => tipoNota == Comprobantes.NotaElectronica || tipoNota == Comprobantes.NotaTradicional,
            "F" => tipoNota == Comprobantes.NotaInterna,
            _ => tipoNota == Comprobantes.NotaElectronica,
        };
        if (!notaAdmitida)
            throw new VentaException($"La factura {s.Factura.Encf} no se puede devolver con una nota {Comprobantes.Etiqueta(tipoNota)}.");

        var electronica = Comprobantes.EsElectronico(tipoNota);
        var boot = ventas.Config();
        // The certificate is only required when the note is electronic.
        var cert = electronica ? ventas.Certificado() : null; // las tradicionales no se firman
        var prefijo = string.IsNullOrWhiteSpace(boot.Caja.Prefijo) ? "K" : boot.Caja.Prefijo;
        var ahora = ventas.Ahora();
        // The document is built inside the callback so it carries the e-NCF assigned by the store.
        var nc = almacen.RegistrarDevolucion(prefijo, n =>
        {
            var documento = electronica
                ? DocumentoNotaCredito.Construir(new DatosNotaCredito(n.Encf, DateOnly.FromDateTime(ahora.DateTime),
                    cert!.Emisor.Rnc, cert.Emisor.RazonSocial, boot.Empresa?.Direccion ?? "N/D",
                    s.Factura.ClienteRnc, s.Factura.ClienteNombre, totales,
                    s.Factura.Encf, s.Factura.Fecha, s.Factura.Total,
                    almacen.ProductosServicio(totales.Lineas.Select(l => l.ProductoId).OfType<long>())))
                : new JsonObject { ["Tradicional"] = true };
            // Electronic notes start as PENDIENTE_FIRMA until signing succeeds. Traditional notes
            // are stored as FIRMADA straight away.
            return new DevolucionLocal(Guid.NewGuid().ToString(), turno.Uuid, n.Numero, n.Encf, ahora, s.UserId,
                s.Factura, s.Motivo.Trim(), s.Reembolso, s.ReembolsoReferencia?.Trim(), totales,
                electronica ? "PENDIENTE_FIRMA" : "FIRMADA", documento);
        }, tipoNota);

        return electronica ? await FirmarAsync(nc, ct) : nc;
    }

    /// <summary>Reintenta la firma de una devolución pendiente. Si ya está firmada, la devuelve tal cual.</summary>
    public async Task<DevolucionLocal> ReintentarFirmaAsync(string uuid, CancellationToken ct = default)
    {
        var nc = almacen.Devolucion(uuid) ?? throw new VentaException("Devolución no encontrada.");
        // An already signed note is returned unchanged, so retrying is harmless.
        return nc.Estado == "FIRMADA" ? nc : await FirmarAsync(nc, ct);
    }

    private async Task<DevolucionLocal> FirmarAsync(DevolucionLocal d, CancellationToken ct)
    {
        var emisor = ventas.Certificado().Emisor;
        try
        {
            await ventas.AsegurarFirmadorAsync(ct);
            var firmado = await firmador.FirmarAsync(new Firma.SolicitudFirma(34, d.Encf,
                emisor.Rnc, emisor.RazonSocial, emisor.Ambiente, null, d.Documento), ct);
            almacen.GuardarFirmaDevolucion(d.Uuid, firmado);
            // The note is re-read so the caller gets the state written by GuardarFirmaDevolucion.
            return almacen.Devolucion(d.Uuid)!;
        }
        catch (Exception ex) when (ex is Firma.FirmadorException or VentaException)
        {
            // The note stays stored and can be retried with ReintentarFirmaAsync. Other exception
            // types propagate unchanged.
            throw new VentaException($"La devolución {d.Numero} ({d.Encf}) quedó guardada pero no se pudo firmar: {ex.Message} Reintente la firma.");
        }
    }
}
