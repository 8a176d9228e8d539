/*
 * Builds the print payloads for the point of sale: sales invoices and credit notes as
 * FacturaFiscal, and cash closings, cash handovers, payment receipts, inventory adjustments and
 * quotes as ReporteGeneral. Each public method walks its source document once and appends
 * LayoutBlock entries in print order, then returns the payload with summary fields filled from the
 * same document. Blocks such as items_table, total with a key, formas_pago and qr_ecf carry no
 * text of their own, so what they print has to come from the detail, total, payment and QR fields
 * set beside them. The helpers Monto, Fila, Cantidad and Encabezado, and the shared culture Rd,
 * keep amounts, rows and headers formatted the same way on every ticket.
 */
using SytaNor.Core.Api;
using SytaNor.Core.Ventas;
using SytaNor.Datos;
using SytaNor.Impresion;

namespace SytaNor.App;

/// <summary>Construye los datos de los tickets a partir de los documentos locales.</summary>
internal static class Tickets
{
    /// <summary>
    /// Fixed culture for every amount and date, so the output does not depend on the culture of the
    /// machine running the till.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Rd =
        System.Globalization.CultureInfo.GetCultureInfo("es-DO");

    /// <summary>
    /// Two decimals with group separators in the Rd culture; Fila and the discount line use it for
    /// every printed amount.
    /// </summary>
    private static string Monto(decimal v) => v.ToString("N2", Rd);

    /// <summary>
    /// Lays out a sale ticket in order: header, document title and fields, items, totals, payment
    /// rows, then a footer that depends on the series. The optional commercial name is printed only
    /// beside a known customer name.
    /// </summary>
    public static FacturaFiscal Factura(VentaLocal v, Bootstrap boot, string cajero,
        IReadOnlyCollection<FormaPagoCaja> formas, bool reimpresion = false, string? nombreComercial = null,
        OpcionesTicket? opciones = null)
    {
        // A missing options object falls back to OpcionesTicket.Normal, so later reads of
        // PrecioConItbis and DescripcionCompleta never see null.
        opciones ??= OpcionesTicket.Normal;
        var b = boot.Empresa;
        var tipo = DocumentoEcf.TipoDe(v.Encf);
        var serie = Comprobantes.SerieDe(v.Encf);
        // Reads the sequence expiry from the stored document tree; any missing node along the path
        // yields null, and the "Valido hasta" line is then left out.
        var vence = v.Documento["ECF"]?["Encabezado"]?["IdDoc"]?["FechaVencimientoSecuencia"]?.GetValue<string>();

        var layout = new List<LayoutBlock>();
        if (!string.IsNullOrWhiteSpace(b?.LogoUrl)) layout.Add(new LayoutBlock { type = "logo", value = b.LogoUrl });
        layout.Add(new LayoutBlock { type = "header", value = b?.NombreComercial ?? b?.RazonSocial ?? "" });
        // The legal name is printed as a second line only when a different commercial name already
        // filled the header, so it never appears twice.
        if (!string.IsNullOrWhiteSpace(b?.NombreComercial) && b.NombreComercial != b.RazonSocial)
            layout.Add(new LayoutBlock { type = "subheader", value = b.RazonSocial });
        layout.Add(new LayoutBlock { type = "subheader", value = $"RNC: {b?.Rnc}" });
        if (!string.IsNullOrWhiteSpace(b?.Direccion)) layout.Add(new LayoutBlock { type = "subheader", value = b.Direccion });
        if (!string.IsNullOrWhiteSpace(b?.Telefono)) layout.Add(new LayoutBlock { type = "subheader", value = $"Tel: {b.Telefono}" });
        layout.Add(new LayoutBlock { type = "divider", value = "=" });

        // Título del comprobante según serie/tipo.
        layout.Add(new LayoutBlock
        {
            type = "subheader",
            bold = true,
            value = serie == "F" ? "FACTURA" : serie == "B" ? tipo switch
            {
                1 => "FACTURA DE CREDITO FISCAL",
                14 => "FACTURA PARA REGIMENES ESPECIALES",
                15 => "FACTURA GUBERNAMENTAL",
                _ => "FACTURA DE CONSUMO",
            } : tipo switch
            {
                31 => "FACTURA DE CREDITO FISCAL ELECTRONICA",
                44 => "COMPROBANTE ELECTRONICO PARA REGIMENES ESPECIALES",
                45 => "COMPROBANTE ELECTRONICO GUBERNAMENTAL",
                _ => "FACTURA DE CONSUMO ELECTRONICA",
            },
        });
        // The label follows the series: "e-NCF" for E, "NCF" for B, and a plain "No." for any
        // other series.
        layout.Add(new LayoutBlock
        {
            type = "field",
            label = serie == "E" ? "e-NCF" : serie == "B" ? "NCF" : "No.",
            value = v.Encf,
            bold = true,
        });
        if (vence != null)
            layout.Add(new LayoutBlock { type = "field", label = "Valido hasta", value = vence.Replace('-', '/') });
        layout.Add(new LayoutBlock { type = "field", label = "Factura", value = v.Numero });
        layout.Add(new LayoutBlock { type = "field", label = "Fecha", value = v.Fecha.ToString("dd/MM/yyyy HH:mm", Rd) });
        layout.Add(new LayoutBlock { type = "field", label = "Caja", value = boot.Caja.Nombre });
        layout.Add(new LayoutBlock { type = "field", label = "Cajero", value = cajero });
        // Customer lines appear only for a named customer, and the RNC and commercial name are
        // checked only inside that branch.
        if (v.ClienteNombre != null)
        {
            layout.Add(new LayoutBlock { type = "field", label = "Cliente", value = v.ClienteNombre });
            if (!string.IsNullOrWhiteSpace(nombreComercial) && nombreComercial != v.ClienteNombre)
                layout.Add(new LayoutBlock { type = "field", label = "Nombre com.", value = nombreComercial });
            if (!string.IsNullOrWhiteSpace(v.ClienteRnc))
                layout.Add(new LayoutBlock { type = "field", label = "RNC/Ced", value = v.ClienteRnc });
        }
        if (reimpresion) layout.Add(new LayoutBlock { type = "subheader", value = "*** COPIA ***", bold = true });

        layout.Add(new LayoutBlock { type = "divider", value = "-" });
        // The column heading and the precio/valor of each detail line are driven by the same
        // PrecioConItbis flag, so heading and figures always agree.
        layout.Add(new LayoutBlock { type = "text", value = opciones.PrecioConItbis ? "CANT DESCRIPCION      CON ITBIS" : "CANT DESCRIPCION          VALOR" });
        // The table value stays null unless full descriptions were requested, in which case it is
        // the "desc_completa" marker.
        layout.Add(new LayoutBlock { type = "items_table", value = opciones.DescripcionCompleta ? "desc_completa" : null });
        layout.Add(new LayoutBlock { type = "divider", value = "-" });
        layout.Add(new LayoutBlock { type = "total", label = "SUBTOTAL", key = "subtotal" });
        // The discount line shows only for a positive discount and is right-aligned to 32
        // characters, the width Fila also fills.
        if (v.Totales.Descuento > 0)
            layout.Add(new LayoutBlock { type = "text", value = $"DESCUENTO: -{Monto(v.Totales.Descuento)}".PadLeft(32) });
        layout.Add(new LayoutBlock { type = "total", label = "ITBIS", key = "itbis" });
        layout.Add(new LayoutBlock { type = "total", label = "TOTAL", key = "total", bold = true });
        layout.Add(new LayoutBlock { type = "divider", value = " " });

        // ToDictionary throws on duplicate keys, so every payment form passed in must have a
        // distinct Id.
        var descPorId = formas.ToDictionary(f => f.Id, f => f.Descripcion);
        var efectivoId = formas.FirstOrDefault(f => f.Codigo == DistribucionPagos.Efectivo)?.Id;

        // A working copy of the change, so that it is folded into one cash row at most; the CAMBIO
        // line below still reads the original value.
        var vuelto = v.Pagos.Cambio;
        foreach (var (id, monto) in v.Pagos.Pagos)
        {
            var tarjetas = v.Tarjetas?.Where(t => t.FormaPagoId == id).ToList();
            // Card rows replace the payment row only when the card amounts add up exactly to that
            // payment; if they do not, the single generic row is printed instead.
            if (tarjetas != null && tarjetas.Count > 0 && tarjetas.Sum(t => t.Monto) == monto)
            {
                foreach (var t in tarjetas)
                    layout.Add(new LayoutBlock { type = "text", value = Fila(t.Nombre, t.Monto) });
                continue;
            }
            var m = monto;
            // The change is added back to the first cash payment, so the row shows what the
            // customer handed over. Example: cash 850 with change 150 prints 1,000, then CAMBIO
            // 150. With no cash form, efectivoId is null and nothing is folded.
            if (vuelto > 0 && id == efectivoId)
            {
                m += vuelto;
                vuelto = 0;
            }
            // A payment whose form Id is not among the forms passed in is labelled "PAGO".
            layout.Add(new LayoutBlock { type = "text", value = Fila(descPorId.GetValueOrDefault(id, "PAGO"), m) });
        }
        if (v.Pagos.Cambio > 0)
            layout.Add(new LayoutBlock { type = "text", value = Fila("CAMBIO", v.Pagos.Cambio), bold = true });
        // Any unpaid balance is printed as pending credit, after the change line.
        if (v.Pagos.Saldo > 0)
            layout.Add(new LayoutBlock { type = "text", value = Fila("PENDIENTE (CREDITO)", v.Pagos.Saldo), bold = true });

        // Series E adds the QR block and the signing note, series F says it has no fiscal value,
        // and every ticket ends with the thank-you line.
        if (serie == "E")
        {
            layout.Add(new LayoutBlock { type = "qr_ecf" });
            layout.Add(new LayoutBlock { type = "footer", value = "e-CF firmado en caja" });
        }
        else if (serie == "F") layout.Add(new LayoutBlock { type = "footer", value = "Documento sin valor fiscal" });
        layout.Add(new LayoutBlock { type = "footer", value = "Gracias por su compra" });

        // tipo_ncf is the first three characters of Encf, so Encf must be at least three
        // characters long.
        return new FacturaFiscal
        {
            empresa = b?.RazonSocial,
            rnc_empresa = b?.Rnc,
            ncf = v.Encf,
            tipo_ncf = v.Encf[..3],
            cliente = v.ClienteNombre,
            rnc_cliente = v.ClienteRnc,
            fecha = v.Fecha.ToString("dd/MM/yyyy HH:mm", Rd),
            subtotal = v.Totales.Subtotal,
            itbis = v.Totales.Itbis,
            total = v.Totales.Total,
            qr_url = v.UrlQr,
            codigo_seguridad = v.CodigoSeguridad,
            fecha_firma = v.FechaFirma,
            detalles = (from l in v.Totales.Lineas
                        select new ItemFactura
                        {
                            // Unit price is the line amount, with or without ITBIS as the option
                            // says, divided by the quantity and rounded to four places. Example:
                            // total 118 over 3 units gives 39.3333. A zero quantity gives 0
                            // instead of dividing.
                            cant = l.Origen.Cantidad,
                            desc = l.Origen.DescripcionVista,
                            precio = l.Origen.Cantidad == 0 ? 0 : Math.Round(
                                (opciones.PrecioConItbis ? l.Total : l.Base) / l.Origen.Cantidad, 4),
                            valor = opciones.PrecioConItbis ? l.Total : null,
                        }).ToList(),
            layout = layout,
        };
    }

    /// <summary>
    /// Credit-note ticket. The customer data and the modified document number come from the
    /// original sale in d.Factura, while totals and lines come from the return itself.
    /// </summary>
    public static FacturaFiscal NotaCredito(DevolucionLocal d, Bootstrap boot, string cajero,
        bool reimpresion = false, OpcionesTicket? opciones = null)
    {
        opciones ??= OpcionesTicket.Normal;
        var b = boot.Empresa;
        var layout = new List<LayoutBlock>();
        if (!string.IsNullOrWhiteSpace(b?.LogoUrl)) layout.Add(new LayoutBlock { type = "logo", value = b.LogoUrl });
        layout.Add(new LayoutBlock { type = "header", value = b?.NombreComercial ?? b?.RazonSocial ?? "" });
        layout.Add(new LayoutBlock { type = "subheader", value = $"RNC: {b?.Rnc}" });
        if (!string.IsNullOrWhiteSpace(b?.Direccion)) layout.Add(new LayoutBlock { type = "subheader", value = b.Direccion });
        layout.Add(new LayoutBlock { type = "divider", value = "=" });

        // Series E titles the note as electronic, B as a plain credit note, and any other series
        // as an internal note.
        var serie = Comprobantes.SerieDe(d.Encf);
        layout.Add(new LayoutBlock { type = "subheader", bold = true, value = serie switch
            {
                "E" => "NOTA DE CREDITO ELECTRONICA",
                "B" => "NOTA DE CREDITO",
                _ => "NOTA DE CREDITO INTERNA",
            } });
        layout.Add(new LayoutBlock
        {
            type = "field",
            label = serie == "E" ? "e-NCF" : serie == "B" ? "NCF" : "No.",
            value = d.Encf,
            bold = true,
        });
        // Prints the number of the invoice this note modifies.
        layout.Add(new LayoutBlock { type = "field", label = "Modifica", value = d.Factura.Encf });
        layout.Add(new LayoutBlock { type = "field", label = "Nota", value = d.Numero });
        layout.Add(new LayoutBlock { type = "field", label = "Fecha", value = d.Fecha.ToString("dd/MM/yyyy HH:mm", Rd) });
        layout.Add(new LayoutBlock { type = "field", label = "Caja", value = boot.Caja.Nombre });
        layout.Add(new LayoutBlock { type = "field", label = "Cajero", value = cajero });
        // Unlike the sale ticket, the RNC line here does not depend on a customer name being
        // present.
        if (d.Factura.ClienteNombre != null)
            layout.Add(new LayoutBlock { type = "field", label = "Cliente", value = d.Factura.ClienteNombre });
        if (!string.IsNullOrWhiteSpace(d.Factura.ClienteRnc))
            layout.Add(new LayoutBlock { type = "field", label = "RNC/Ced", value = d.Factura.ClienteRnc });
        layout.Add(new LayoutBlock { type = "field", label = "Motivo", value = d.Motivo });
        if (reimpresion) layout.Add(new LayoutBlock { type = "subheader", value = "*** COPIA ***", bold = true });

        layout.Add(new LayoutBlock { type = "divider", value = "-" });
        // Without PrecioConItbis no column heading is printed at all; the sale ticket prints a
        // VALOR heading in that case.
        if (opciones.PrecioConItbis)
            layout.Add(new LayoutBlock { type = "text", value = "CANT DESCRIPCION      CON ITBIS" });
        layout.Add(new LayoutBlock { type = "items_table", value = opciones.DescripcionCompleta ? "desc_completa" : null });
        layout.Add(new LayoutBlock { type = "divider", value = "-" });
        layout.Add(new LayoutBlock { type = "total", label = "SUBTOTAL", key = "subtotal" });
        layout.Add(new LayoutBlock { type = "total", label = "ITBIS", key = "itbis" });
        layout.Add(new LayoutBlock { type = "total", label = "TOTAL DEVUELTO", key = "total", bold = true });
        layout.Add(new LayoutBlock { type = "divider", value = " " });

        // EFECTIVO and TARJETA name the refund method, the card line adding its reference; every
        // other value, CREDITO included, prints as store credit.
        layout.Add(new LayoutBlock
        {
            type = "text",
            bold = true,
            value = d.Reembolso switch
            {
                "EFECTIVO" => "REEMBOLSO: EFECTIVO",
                "TARJETA" => $"REEMBOLSO: REVERSO TARJETA {d.ReembolsoReferencia}",
                _ => "CREDITO A FAVOR DEL CLIENTE",
            },
        });
        // Only the CREDITO value adds the two lines telling the customer how to use the balance,
        // worded for an e-NCF when the series is E.
        if (d.Reembolso == "CREDITO")
        {
            layout.Add(new LayoutBlock { type = "text", value = serie == "E" ? "Presente este e-NCF para usar" : "Presente esta nota para usar" });
            layout.Add(new LayoutBlock { type = "text", value = "el saldo en su proxima compra." });
        }
        if (serie == "E") layout.Add(new LayoutBlock { type = "qr_ecf" });
        layout.Add(new LayoutBlock { type = "footer", value = "Firma del cliente: ______________" });

        return new FacturaFiscal
        {
            empresa = b?.RazonSocial,
            rnc_empresa = b?.Rnc,
            ncf = d.Encf,
            tipo_ncf = d.Encf[..3],
            cliente = d.Factura.ClienteNombre,
            rnc_cliente = d.Factura.ClienteRnc,
            fecha = d.Fecha.ToString("dd/MM/yyyy HH:mm", Rd),
            subtotal = d.Totales.Subtotal,
            itbis = d.Totales.Itbis,
            total = d.Totales.Total,
            qr_url = d.UrlQr,
            codigo_seguridad = d.CodigoSeguridad,
            fecha_firma = d.FechaFirma,
            detalles = (from l in d.Totales.Lineas
                        select new ItemFactura
                        {
                            // Quantity and description are read from the return line itself; the
                            // sale ticket reads them through l.Origen.
                            cant = l.Cantidad,
                            desc = l.DescripcionVista,
                            precio = l.Cantidad == 0 ? 0 : Math.Round(
                                (opciones.PrecioConItbis ? l.Total : l.Base) / l.Cantidad, 4),
                            valor = opciones.PrecioConItbis ? l.Total : null,
                        }).ToList(),
            layout = layout,
        };
    }

    /// <summary>
    /// Builds a 32-character row with the label on the left and the amount on the right.
    /// </summary>
    private static string Fila(string etiqueta, decimal monto)
    {
        var m = Monto(monto);
        // The label is cut so that at least one space still fits before the amount.
        var et = etiqueta.Length > 31 - m.Length ? etiqueta[..(31 - m.Length)] : etiqueta;
        // Example: "CAMBIO" with a six-character amount gives 6 + 20 spaces + 6 = 32. A
        // 40-character label with the same amount is cut to 25 characters, leaving one space.
        return et + new string(' ', Math.Max(1, 32 - et.Length - m.Length)) + m;
    }

    /// <summary>
    /// Builds both the partial X cut and the final cash closing; esCorteX only changes the title,
    /// which is also used as the report name. contado, desglose and electronicas each add their own
    /// section only when supplied.
    /// </summary>
    public static ReporteGeneral Cierre(ResumenTurno r, Bootstrap boot, string cajero, decimal? contado,
        bool esCorteX, IReadOnlyList<(int Cantidad, int Valor)>? desglose = null,
        (int Cantidad, decimal Monto)? electronicas = null)
    {
        var titulo = esCorteX ? "CORTE X (PARCIAL)" : "CIERRE DE CAJA";
        var layout = new List<LayoutBlock>
        {
            new() { type = "header", value = boot.Empresa?.NombreComercial ?? boot.Empresa?.RazonSocial ?? "" },
            new() { type = "subheader", value = titulo, bold = true },
            new() { type = "field", label = "Caja", value = boot.Caja.Nombre },
            new() { type = "field", label = "Cajero", value = cajero },
            new() { type = "field", label = "Apertura", value = r.Turno.AbiertoEn.ToString("dd/MM/yyyy HH:mm", Rd) },
            new() { type = "field", label = "Impreso", value = DateTime.Now.ToString("dd/MM/yyyy HH:mm", Rd) },
            new() { type = "divider", value = "-" },
            new() { type = "field", label = "Ventas", value = r.Ventas.ToString(Rd) },
            new() { type = "total", label = "TOTAL VENDIDO", key = "total", bold = true },
            new() { type = "total", label = "ITBIS", key = "itbis" },
        };
        // The e-CF sales line appears only when a count and amount were passed in.
        if (electronicas is (var eCant, var eMonto))
            layout.Add(new LayoutBlock { type = "text", value = Fila($"VENTAS CON E-CF ({eCant})", eMonto) });
        layout.AddRange([
            new() { type = "divider", value = "-" },
            new() { type = "subheader", value = "POR FORMA DE PAGO", bold = true },
            new() { type = "formas_pago" },
        ]);
        // The per-card section is printed only when the summary holds at least one card total.
        if (r.PorTarjeta is { Count: > 0 } porTarjeta)
        {
            layout.Add(new LayoutBlock { type = "subheader", value = "POR TARJETA", bold = true });
            foreach (var (tarjeta, monto) in porTarjeta)
                layout.Add(new LayoutBlock { type = "text", value = Fila(tarjeta, monto) });
        }
        // Cash reconciliation: opening float plus cash sales, cash entries and account
        // collections, minus cash outflows, withdrawals and cash refunds, ending with the expected
        // cash from the summary.
        layout.AddRange([
            new() { type = "divider", value = "-" },
            new() { type = "text", value = Fila("FONDO INICIAL", r.Turno.Fondo) },
            new() { type = "text", value = Fila("+ EFECTIVO VENTAS", r.EfectivoVentas) },
            new() { type = "text", value = Fila("+ ENTRADAS", r.Ingresos) },
            new() { type = "text", value = Fila("+ COBROS DE CUENTAS", r.Cobros) },
            new() { type = "text", value = Fila("- SALIDAS", r.Egresos) },
            new() { type = "text", value = Fila("- RETIROS", r.Retiros) },
            new() { type = "text", value = Fila($"- DEVOLUCIONES EFECTIVO ({r.Devoluciones})", r.DevolucionesEfectivo) },
            new() { type = "text", value = Fila("EFECTIVO ESPERADO", r.Esperado), bold = true },
        ]);
        if (contado is { } c)
        {
            layout.Add(new LayoutBlock { type = "text", value = Fila("EFECTIVO CONTADO", c), bold = true });
            // The sign of counted minus expected picks the label, and the row shows the absolute
            // value. Example: counted 5,000 against expected 5,200 prints FALTANTE 200; an exact
            // match prints SOBRANTE 0.
            layout.Add(new LayoutBlock { type = "text", value = Fila(c - r.Esperado >= 0 ? "SOBRANTE" : "FALTANTE", Math.Abs(c - r.Esperado)), bold = true });
        }
        if (desglose is { Count: > 0 })
        {
            layout.Add(new LayoutBlock { type = "divider", value = "-" });
            layout.Add(new LayoutBlock { type = "subheader", value = "DESGLOSE DE EFECTIVO", bold = true });
            foreach (var (n, valor) in desglose)
                layout.Add(new LayoutBlock { type = "text", value = Fila($"{n.ToString("N0", Rd),6} x {valor}", (decimal)n * valor) });
            // This total is summed from the breakdown alone and is not compared with the contado
            // parameter.
            layout.Add(new LayoutBlock { type = "text", value = Fila("TOTAL CONTADO", desglose.Sum(x => (decimal)x.Cantidad * x.Valor)), bold = true });
        }
        layout.Add(new LayoutBlock { type = "divider", value = " " });
        layout.Add(new LayoutBlock { type = "footer", value = "_______________________" });
        layout.Add(new LayoutBlock { type = "footer", value = "Firma del cajero" });

        // Subtotal is derived as total sold minus ITBIS, and outflows join expenses and
        // withdrawals.
        return new ReporteGeneral
        {
            reporte = titulo,
            empresa = boot.Empresa?.RazonSocial,
            cajero = cajero,
            transacciones = r.Ventas,
            itbis = r.Itbis,
            total = r.TotalVendido,
            subtotal = r.TotalVendido - r.Itbis,
            fondo_inicial = r.Turno.Fondo,
            ventas_efectivo = r.EfectivoVentas,
            otros_ingresos = r.Ingresos + r.Cobros,
            egresos = r.Egresos + r.Retiros,
            esperado = r.Esperado,
            contado = contado ?? 0,
            diferencia = (contado ?? r.Esperado) - r.Esperado,
            formas_pago = (from f in r.PorFormaPago
                           select new ReporteFormaPago { descripcion = f.Etiqueta, total = f.Monto }).ToList(),
            layout = layout,
        };
    }

    /// <summary>
    /// Handover sheet for a cash count done away from the till. It carries only counts and the
    /// opening float, with blank lines left for the counted amount and for both signatures.
    /// </summary>
    public static ReporteGeneral Entrega(ResumenTurno r, Bootstrap boot, string cajero, string motivo)
    {
        var layout = new List<LayoutBlock>
        {
            new() { type = "header", value = boot.Empresa?.NombreComercial ?? boot.Empresa?.RazonSocial ?? "" },
            new() { type = "subheader", value = "ENTREGA DE CAJA", bold = true },
            new() { type = "text", value = motivo },
            new() { type = "field", label = "Caja", value = boot.Caja.Nombre },
            new() { type = "field", label = "Cajero", value = cajero },
            new() { type = "field", label = "Apertura", value = r.Turno.AbiertoEn.ToString("dd/MM/yyyy HH:mm", Rd) },
            new() { type = "field", label = "Entrega", value = DateTime.Now.ToString("dd/MM/yyyy HH:mm", Rd) },
            new() { type = "divider", value = "-" },
            new() { type = "field", label = "Ventas", value = r.Ventas.ToString(Rd) },
            new() { type = "field", label = "Devoluciones", value = r.Devoluciones.ToString(Rd) },
            new() { type = "text", value = Fila("FONDO INICIAL", r.Turno.Fondo) },
            new() { type = "divider", value = "-" },
            new() { type = "text", value = "EFECTIVO CONTADO EN OFICINA:" },
            new() { type = "divider", value = " " },
            new() { type = "text", value = "RD$ ______________________" },
            new() { type = "divider", value = " " },
            new() { type = "footer", value = "_______________________" },
            new() { type = "footer", value = "Firma del cajero" },
            new() { type = "divider", value = " " },
            new() { type = "footer", value = "_______________________" },
            new() { type = "footer", value = "Recibido por (supervisor)" },
        };
        // Only the name, cashier, sales count and float are set; the totals stay at their
        // defaults.
        return new ReporteGeneral
        {
            reporte = "ENTREGA DE CAJA",
            empresa = boot.Empresa?.RazonSocial,
            cajero = cajero,
            transacciones = r.Ventas,
            fondo_inicial = r.Turno.Fondo,
            layout = layout,
        };
    }

    /// <summary>Encabezado común de los comprobantes (Recibo, ajuste de inventario).</summary>
    private static List<LayoutBlock> Encabezado(Bootstrap boot, string titulo)
    {
        var layout = new List<LayoutBlock>();
        layout.Add(new LayoutBlock { type = "header", value = boot.Empresa?.NombreComercial ?? boot.Empresa?.RazonSocial ?? "" });
        // Legal name, RNC, address and phone are printed only when company data is present, and
        // here as plain text rather than the subheaders used on fiscal tickets.
        if (boot.Empresa is { } b)
        {
            if (!string.IsNullOrWhiteSpace(b.NombreComercial) && b.NombreComercial != b.RazonSocial)
                layout.Add(new LayoutBlock { type = "text", value = b.RazonSocial });
            layout.Add(new LayoutBlock { type = "text", value = $"RNC: {b.Rnc}" });
            if (!string.IsNullOrWhiteSpace(b.Direccion)) layout.Add(new LayoutBlock { type = "text", value = b.Direccion });
            if (!string.IsNullOrWhiteSpace(b.Telefono)) layout.Add(new LayoutBlock { type = "text", value = $"Tel.: {b.Telefono}" });
        }
        layout.Add(new LayoutBlock { type = "divider", value = "-" });
        layout.Add(new LayoutBlock { type = "subheader", value = titulo, bold = true });
        return layout;
    }

    /// <summary>
    /// Receipt for payments on account: one block per invoice paid, then the total, the payment
    /// form and an optional reference.
    /// </summary>
    public static ReporteGeneral Recibo(ResultadoCobro r, Bootstrap boot, string cajero, string formaPago, bool copia = false)
    {
        var layout = Encabezado(boot, copia ? "RECIBO DE COBRO (COPIA)" : "RECIBO DE COBRO");
        layout.Add(new LayoutBlock { type = "field", label = "Recibo", value = r.Recibo });
        // A date that cannot be parsed falls back to the current time, so the field is never
        // empty.
        layout.Add(new LayoutBlock { type = "field", label = "Fecha", value = (DateTimeOffset.TryParse(r.Fecha, out var f) ? f.LocalDateTime : DateTime.Now).ToString("dd/MM/yyyy HH:mm", Rd) });
        layout.Add(new LayoutBlock { type = "field", label = "Caja", value = boot.Caja.Nombre });
        layout.Add(new LayoutBlock { type = "field", label = "Cajero", value = cajero });
        if (r.Cliente is { } c)
        {
            layout.Add(new LayoutBlock { type = "field", label = "Cliente", value = c.Nombre });
            if (!string.IsNullOrWhiteSpace(c.RncCedula))
                layout.Add(new LayoutBlock { type = "field", label = "RNC/Céd.", value = c.RncCedula });
        }
        layout.Add(new LayoutBlock { type = "divider", value = "-" });
        layout.Add(new LayoutBlock { type = "subheader", value = "FACTURAS ABONADAS", bold = true });
        foreach (var a in r.Abonos)
        {
            // Each invoice is identified by its e-NCF, else its number, else an empty line.
            layout.Add(new LayoutBlock { type = "text", value = a.Encf ?? a.Numero ?? "" });
            layout.Add(new LayoutBlock { type = "text", value = Fila("  Abono", a.Monto) });
            layout.Add(new LayoutBlock { type = "text", value = Fila("  Saldo pendiente", a.Saldo) });
        }
        layout.Add(new LayoutBlock { type = "divider", value = "-" });
        layout.Add(new LayoutBlock { type = "text", value = Fila("TOTAL COBRADO", r.Total), bold = true });
        layout.Add(new LayoutBlock { type = "field", label = "Forma de pago", value = formaPago });
        if (!string.IsNullOrWhiteSpace(r.Referencia))
            layout.Add(new LayoutBlock { type = "field", label = "Referencia", value = r.Referencia });
        layout.Add(new LayoutBlock { type = "divider", value = " " });
        layout.Add(new LayoutBlock { type = "footer", value = "_______________________" });
        layout.Add(new LayoutBlock { type = "footer", value = "Recibido por" });
        layout.Add(new LayoutBlock { type = "footer", value = "Gracias por su pago" });

        // The transaction count is the number of invoices paid, and subtotal simply repeats the
        // total.
        return new ReporteGeneral
        {
            reporte = "RECIBO DE COBRO",
            empresa = boot.Empresa?.RazonSocial,
            cajero = cajero,
            transacciones = r.Abonos.Count,
            total = r.Total,
            subtotal = r.Total,
            layout = layout,
        };
    }

    public static ReporteGeneral AjusteInventario(MovimientoInventarioErp m, Bootstrap boot, string cajero, bool copia = false)
    {
        // Only the exact value "ENTRADA" counts as an entry; any other type is titled, signed and
        // signed-for as an outflow.
        var titulo = (m.Tipo == "ENTRADA" ? "ENTRADA DE INVENTARIO" : "SALIDA DE INVENTARIO") + (copia ? " (COPIA)" : "");
        var layout = Encabezado(boot, titulo);
        layout.Add(new LayoutBlock { type = "field", label = "Documento", value = m.NumeroDocumento });
        layout.Add(new LayoutBlock { type = "field", label = "Fecha", value = (DateTimeOffset.TryParse(m.Fecha, out var f) ? f.LocalDateTime : DateTime.Now).ToString("dd/MM/yyyy HH:mm", Rd) });
        layout.Add(new LayoutBlock { type = "field", label = "Caja", value = boot.Caja.Nombre });
        if (!string.IsNullOrWhiteSpace(m.Motivo))
            layout.Add(new LayoutBlock { type = "field", label = "Motivo", value = m.Motivo });
        layout.Add(new LayoutBlock { type = "field", label = "Cajero", value = cajero });
        layout.Add(new LayoutBlock { type = "divider", value = "-" });
        foreach (var l in m.Lineas)
        {
            layout.Add(new LayoutBlock { type = "text", value = (l.Codigo + " " + l.Descripcion).Trim() });
            // Each line shows the signed quantity moved and the stock left afterwards, both
            // formatted by Cantidad.
            layout.Add(new LayoutBlock { type = "text", value = $"  {(m.Tipo == "ENTRADA" ? "+" : "-")}{Cantidad(l.Cantidad)}   Queda: {Cantidad(l.Existencia)}" });
        }
        layout.Add(new LayoutBlock { type = "divider", value = "-" });
        layout.Add(new LayoutBlock { type = "field", label = "Productos", value = m.Lineas.Count.ToString(Rd) });
        // Units is the sum of all line quantities, whatever their sign on the ticket.
        layout.Add(new LayoutBlock { type = "field", label = "Unidades", value = Cantidad(m.Lineas.Sum(l => l.Cantidad)) });
        layout.Add(new LayoutBlock { type = "divider", value = " " });
        layout.Add(new LayoutBlock { type = "footer", value = "_______________________" });
        layout.Add(new LayoutBlock { type = "footer", value = m.Tipo == "ENTRADA" ? "Recibido por" : "Entregado por" });

        return new ReporteGeneral
        {
            reporte = titulo,
            empresa = boot.Empresa?.RazonSocial,
            cajero = cajero,
            transacciones = m.Lineas.Count,
            layout = layout,
        };
    }

    /// <summary>
    /// Up to two decimals with trailing zeros removed, in the invariant culture: 3 prints as "3"
    /// and 2.50 as "2.5".
    /// </summary>
    private static string Cantidad(decimal c) => c.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Quote printout built from the local quote, with the lines passed in separately; the customer
    /// RNC comes in as a parameter, not from the quote.
    /// </summary>
    public static ReporteGeneral Cotizacion(CotizacionLocal q, IReadOnlyList<SytaNor.Core.Sincronizacion.LineaSubida> lineas,
        Bootstrap boot, string? rncCliente)
    {
        var layout = Encabezado(boot, "COTIZACIÓN");
        // The local number is printed alone, or followed by the ERP number in parentheses when one
        // exists and differs from it.
        layout.Add(new LayoutBlock { type = "field", label = "Número", value = q.ErpNumero != null && q.ErpNumero != q.Numero ? q.Numero + " (" + q.ErpNumero + ")" : q.Numero });
        layout.Add(new LayoutBlock { type = "field", label = "Fecha", value = q.Fecha.LocalDateTime.ToString("dd/MM/yyyy", Rd) });
        layout.Add(new LayoutBlock { type = "field", label = "Válida hasta", value = q.ValidoHasta.LocalDateTime.ToString("dd/MM/yyyy", Rd) });
        layout.Add(new LayoutBlock { type = "field", label = "Cliente", value = q.ClienteNombre ?? "CONSUMIDOR FINAL" });
        if (!string.IsNullOrWhiteSpace(rncCliente))
            layout.Add(new LayoutBlock { type = "field", label = "RNC/Céd.", value = rncCliente });
        if (!string.IsNullOrWhiteSpace(q.Usuario))
            layout.Add(new LayoutBlock { type = "field", label = "Atendido por", value = q.Usuario });
        layout.Add(new LayoutBlock { type = "divider", value = "-" });
        foreach (var l in lineas)
        {
            layout.Add(new LayoutBlock { type = "text", value = l.Descripcion });
            // Unit price with tax is the line total over the quantity, rounded by CalculoVenta.R2;
            // a zero quantity prints 0.
            var unit = l.Cantidad == 0 ? 0 : CalculoVenta.R2(l.Total / l.Cantidad);
            layout.Add(new LayoutBlock { type = "text", value = Fila($"  {l.Cantidad.ToString("0.##", Rd)} x {Monto(unit)}", l.Total) });
        }
        layout.Add(new LayoutBlock { type = "divider", value = "-" });
        // The printed subtotal adds the discount back, and the discount is then shown as negative.
        // Example: subtotal 900 with discount 100 prints SUBTOTAL 1,000 and DESCUENTO -100.
        layout.Add(new LayoutBlock { type = "text", value = Fila("SUBTOTAL", q.Subtotal + q.Descuento) });
        if (q.Descuento > 0)
            layout.Add(new LayoutBlock { type = "text", value = Fila("DESCUENTO", -q.Descuento) });
        layout.Add(new LayoutBlock { type = "text", value = Fila("ITBIS", q.Itbis) });
        layout.Add(new LayoutBlock { type = "text", value = Fila("TOTAL", q.Total), bold = true });
        if (!string.IsNullOrWhiteSpace(q.Nota))
        {
            layout.Add(new LayoutBlock { type = "divider", value = " " });
            layout.Add(new LayoutBlock { type = "text", value = q.Nota });
        }
        layout.Add(new LayoutBlock { type = "divider", value = " " });
        layout.Add(new LayoutBlock { type = "footer", value = "Precios con ITBIS por unidad." });
        layout.Add(new LayoutBlock { type = "footer", value = $"Válida hasta el {q.ValidoHasta.LocalDateTime.ToString("dd/MM/yyyy", Rd)}." });
        layout.Add(new LayoutBlock { type = "footer", value = "Este documento no es un comprobante fiscal." });

        // The returned subtotal is the quote's own figure, without the discount added back as on
        // the printed line.
        return new ReporteGeneral
        {
            reporte = "COTIZACIÓN",
            empresa = boot.Empresa?.RazonSocial,
            transacciones = lineas.Count,
            subtotal = q.Subtotal,
            itbis = q.Itbis,
            total = q.Total,
            layout = layout,
        };
    }
}
