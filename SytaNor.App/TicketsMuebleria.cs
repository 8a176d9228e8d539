using System.Globalization;
using System.Text.Json;
using SytaNor.Core.Api;
using SytaNor.Impresion;

namespace SytaNor.App;

/// <summary>Las boletas de muebles que imprime el web central: plan de pagos, recibo de abono,
/// cancelación de separado y conduce de entrega. Son impresiones, no guardan nada; llegan empacadas
/// y aquí solo se arma cada una y sale en la de 58 o la de 80.</summary>
internal static class TicketsMuebleria
{
    private static readonly CultureInfo Rd = CultureInfo.GetCultureInfo("es-DO");

    /// <param name="Numero">el número de la cuota, 1, 2, 3…</param>
    /// <param name="Fecha">cuándo vence</param>
    /// <param name="Monto">lo que tiene que pagar esa cuota</param>
    /// <param name="Estado">PAGADA, ATRASADA o PENDIENTE; null si solo se está armando el plan</param>
    /// <param name="Pagado">lo que ya entró de esa cuota</param>
    public sealed record CuotaImpresa(int Numero, DateOnly Fecha, decimal Monto, string? Estado = null, decimal Pagado = 0);

    /// <summary>Las cuotas de un plan de pagos, fecha por fecha: el mismo cálculo que el web y el
    /// servidor, para que lo impreso cuadre con lo que se le cobra al cliente. La última absorbe la
    /// diferencia de centavos.</summary>
    public static List<CuotaImpresa> Calendario(string frecuencia, DateOnly primera, int cuotas, decimal financiado)
    {
        var lista = new List<CuotaImpresa>();
        // Zero or negative instalments or amount give an empty plan instead of dividing by zero.
        if (cuotas < 1 || financiado <= 0) return lista;

        var cada = R2(financiado / cuotas);
        for (int i = 0; i < cuotas; i++)
        {
            var fecha = frecuencia switch
            {
                "SEMANAL" => primera.AddDays(7 * i),
                "QUINCENAL" => Quincena(primera, i),
                _ => primera.AddMonths(i), // MENSUAL
            };
            // The last instalment takes the rounding remainder, so the instalments add up to
            // financiado exactly. For example, 1000 in 3 gives 333.33, 333.33 and 1000 - 666.66 =
            // 333.34.
            var monto = i == cuotas - 1 ? R2(financiado - cada * (cuotas - 1)) : cada;
            lista.Add(new CuotaImpresa(i + 1, fecha, monto));
        }
        return lista;
    }

    /// <summary>Una quincena se queda del mismo día del mes: si la primera cae por ahí del 10, las
    /// siguientes van por ahí del 25 y así.</summary>
    private static DateOnly Quincena(DateOnly p, int i)
    {
        var dia = p.Day;
        // Months are added to the 1st so AddMonths never clamps; only Dia adjusts the final day.
        var baseMes = new DateOnly(p.Year, p.Month, 1);
        var pares = i / 2;
        // Even positions fall on the first date's day, i/2 months later. Odd ones fall 15 days
        // after it, or 15 days before it in the next month when the day is past the 15th. From 10
        // March this gives 10 Mar, 25 Mar, 10 Apr, 25 Apr; from 20 January it gives 20 Jan, 5 Feb,
        // 20 Feb.
        if (i % 2 == 0) return Dia(baseMes.AddMonths(pares), dia);
        return dia <= 15
            ? Dia(baseMes.AddMonths(pares), dia + 15)
            : Dia(baseMes.AddMonths(pares + 1), dia - 15);
    }

    /// <summary>
    /// Clamps the day to the month's length, so a 30 in February prints as the 28th or 29th.
    /// </summary>
    private static DateOnly Dia(DateOnly mes, int dia) =>
        new(mes.Year, mes.Month, Math.Min(dia, DateTime.DaysInMonth(mes.Year, mes.Month)));

    /// <summary>El plan de pagos de una factura, con la razón y la tasa de mora de la tienda.</summary>
    public static PlanImpreso PlanDeErp(JsonElement p, string cliente, ControladorPos.ConfigMueb cfg)
    {
        var f = CampoObjeto(p, "factura");
        // A missing or non-array cuotas gives an empty plan. A fecha that does not parse prints
        // today's date, and missing numbers read as 0.
        var cuotas = CampoObjeto(p, "cuotas").ValueKind == JsonValueKind.Array
            ? CampoObjeto(p, "cuotas").EnumerateArray().Select(q => new CuotaImpresa(
                (int)CampoNumero(q, "numero"),
                DateOnly.TryParse(CampoTextoONulo(q, "fecha"), CultureInfo.InvariantCulture, out var di) ? di : DateOnly.FromDateTime(DateTime.Today),
                CampoNumero(q, "monto"), CampoTextoONulo(q, "estado"), CampoNumero(q, "pagado"))).ToList()
            : new List<CuotaImpresa>();
        var total = CampoNumero(p, "total");
        var inicial = CampoNumero(p, "inicial");
        // Financiado is recomputed as total minus inicial rather than read from the data. Cedula
        // is always null from here, and an invoice date that does not parse becomes now.
        return new PlanImpreso(
            CampoTextoONulo(f, "numero") ?? "", CampoTextoONulo(f, "encf"),
            DateTimeOffset.TryParse(CampoTextoONulo(f, "fecha"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var df) ? df : DateTimeOffset.Now, cliente, null,
            total, inicial, R2(total - inicial),
            CampoTextoONulo(p, "frecuencia") ?? "", cfg.MoraPct, cfg.DiasGracia, cuotas, CampoTextoONulo(p, "productos"));
    }

    /// <summary>Lo que se le entrega al cliente cuando compra a plazo: qué llevó, un total y las
    /// cuotas con su fecha y monto que tiene que ir pagando. Así no dependemos de que guarde ni de
    /// que se acuerde venir a preguntar.</summary>
    public sealed record PlanImpreso(
        string Factura, string? Encf, DateTimeOffset Fecha, string Cliente, string? Cedula,
        decimal Total, decimal Inicial, decimal Financiado,
        string Frecuencia, decimal MoraPct, int DiasGracia,
        IReadOnlyList<CuotaImpresa> Cuotas, string? Productos);

    public static ReporteGeneral Plan(PlanImpreso p, Bootstrap boot, ControladorPos.TiendaMueb tienda,
        string cajero, string copia, int ancho)
    {
        var b = Encabezado(boot, tienda, "PLAN DE PAGOS");
        b.Add(Campo("Factura", p.Factura));
        // The comprobante prints only when present and different from the invoice number.
        if (!string.IsNullOrWhiteSpace(p.Encf) && p.Encf != p.Factura) b.Add(Campo("Comprobante", p.Encf!));
        b.Add(Campo("Fecha", p.Fecha.ToString("dd/MM/yyyy", Rd)));
        b.Add(Campo("Cliente", p.Cliente));
        if (!string.IsNullOrWhiteSpace(p.Cedula)) b.Add(Campo("Cédula/RNC", p.Cedula!));
        if (!string.IsNullOrWhiteSpace(p.Productos)) b.Add(Texto("Artículos: " + p.Productos!));
        b.Add(Linea());
        b.Add(Texto(Fila("Total de la compra", Monto(p.Total), ancho)));
        b.Add(Texto(Fila("Inicial pagado", Monto(p.Inicial), ancho)));
        b.Add(Texto(Fila("Financiado", Monto(p.Financiado), ancho), true));
        // Las cuotas que no están pagadas: de ellas sale lo que todavía debe.
        var debe = p.Cuotas.Where(q => q.Estado != "PAGADA").ToList();
        // Shows the first instalment's amount, though the last one can differ by the rounding
        // cents; an empty plan shows 0.
        b.Add(Texto($"{Frecuencia(p.Frecuencia)}: {p.Cuotas.Count} cuotas de RD$ {Monto(p.Cuotas.FirstOrDefault()?.Monto ?? 0)}"));
        b.Add(Linea());
        // Paper 60 characters or wider gets the state column.
        b.Add(Texto(ancho >= 60 ? Fila(" No.  Fecha          Estado", "Monto", ancho) : Fila(" No. Fecha", "Monto", ancho), true));
        foreach (var c in p.Cuotas)
        {
            var fila = $"{c.Numero,3}  {c.Fecha.ToString("dd/MM/yyyy", Rd)}";
            // On narrow paper the state is cut to four letters, so ATRASADA prints as ATRA.
            if (c.Estado is not null) fila += ancho >= 60 ? "     " + Estado(c.Estado) : " " + Estado(c.Estado)[..Math.Min(4, Estado(c.Estado).Length)];
            b.Add(Texto(Fila(fila, Monto(c.Monto), ancho)));
        }
        // Los totales de lo que TODAVÍA debe: con el total del plan se lo lleva a casa y no sabe
        // cuánto falta hasta que ya va atrasado.
        if (p.Cuotas.Any(q => q.Estado is not null))
            b.Add(Texto(Fila("Pendiente", Monto(debe.Sum(q => q.Monto - q.Pagado)), ancho), true));
        b.Add(Linea());
        if (p.MoraPct > 0)
            b.Add(Texto($"Cada cuota atrasada más de {p.DiasGracia} día(s) lleva un cargo por mora de {p.MoraPct.ToString("0.##", Rd)}% de la cuota."));
        b.Add(Texto("Pague en caja con este plan o su cédula. Conserve sus recibos."));

        Firmas(b, "Firma del cliente", "Firma del garante");
        b.Add(Pie(copia));
        b.Add(Pie("Atendido por " + cajero));
        return Reporte("PLAN DE PAGOS", boot, cajero, p.Financiado, b);
    }

    // -------- Abono y cancelación del separado --------

    public static ReporteGeneral ReciboAbono(JsonElement s, JsonElement a, string forma,
        Bootstrap boot, ControladorPos.TiendaMueb tienda, string cajero, int ancho)
    {
        var b = Encabezado(boot, tienda, "RECIBO DE ABONO · SEPARADO");
        b.Add(new LayoutBlock { type = "subheader", value = "*** NO ES FACTURA ***", bold = true });
        // CampoTextoONulo returns null for missing or blank text; the ! only quiets the compiler, and Campo
        // prints an empty value.
        b.Add(Campo("Recibo", CampoTextoONulo(a, "numero")!));
        b.Add(Campo("Separado", CampoTextoONulo(s, "numero")!));
        // This is the printing time on this machine, not the time the payment was recorded.
        b.Add(Campo("Fecha", DateTime.Now.ToString("dd/MM/yyyy HH:mm", Rd)));
        b.Add(Campo("Cliente", CampoTextoONulo(s, "cliente")!));
        b.Add(Campo("Cajero", cajero));
        b.Add(Linea());

        foreach (var l in Lista(s, "lineas"))
            b.Add(Texto(Cant(CampoNumero(l, "cantidad")) + " x " + CampoTextoONulo(l, "descripcion")!));
        b.Add(Linea());
        b.Add(Texto(Fila("Total del separado", Monto(CampoNumero(s, "total")), ancho)));
        b.Add(Texto(Fila("Este abono", Monto(CampoNumero(a, "monto")), ancho), true));
        b.Add(Texto(Fila("Abonado hasta hoy", Monto(CampoNumero(s, "abonado")), ancho)));
        b.Add(Texto(Fila("FALTA", Monto(CampoNumero(s, "falta")), ancho), true));
        b.Add(Campo("Forma de pago", forma));
        var vence = Fecha(CampoTextoONulo(s, "vence"));
        if (vence is not null) b.Add(Campo("Completar antes del", vence));
        b.Add(Linea());
        b.Add(Texto("La factura se emite cuando complete el pago. La mercancía se entrega facturada."));
        Firmas(b, "Recibido por");
        // The report total is this payment, not the layaway total.
        return Reporte("RECIBO DE ABONO", boot, cajero, CampoNumero(a, "monto"), b);
    }

    public static ReporteGeneral Cancelacion(JsonElement s, decimal devuelto, string? motivo, string? supervisor,
        Bootstrap boot, ControladorPos.TiendaMueb tienda, string cajero, int ancho)
    {
        var b = Encabezado(boot, tienda, "CANCELACION DE SEPARADO");
        b.Add(new LayoutBlock { type = "subheader", value = "*** NO ES FACTURA ***", bold = true });
        b.Add(Campo("Separado", CampoTextoONulo(s, "numero")!));
        b.Add(Campo("Fecha", DateTime.Now.ToString("dd/MM/yyyy HH:mm", Rd)));
        b.Add(Campo("Cliente", CampoTextoONulo(s, "cliente")!));
        b.Add(Linea());
        b.Add(Texto(Fila("Total del separado", Monto(CampoNumero(s, "total")), ancho)));
        b.Add(Texto(Fila("Devuelto en efectivo", Monto(devuelto), ancho), true));
        // What was paid in, less the cash returned.
        b.Add(Texto(Fila("Queda a favor / retenido", Monto(CampoNumero(s, "abonado") - devuelto), ancho)));
        b.Add(Campo("Motivo", motivo!));
        b.Add(Campo("Autorizó", supervisor!));
        b.Add(Campo("Cajero", cajero));
        Firmas(b, "Firma del cliente");
        // The report total is what was returned in cash.
        return Reporte("CANCELACION DE SEPARADO", boot, cajero, devuelto, b);
    }

    // -------- Conduce de entrega --------

    public static ReporteGeneral Conduce(JsonElement e, Bootstrap boot, string cajero, string? copia, int ancho)
    {
        // El conduce se arma en la tienda donde se vende y sale de la bodega: sus líneas de
        // dirección son la bodega, así el chofer sabe de dónde carga. Si la bodega no tiene datos
        // capturados, cae a los de la empresa.
        var sale = CampoObjeto(e, "sale_de");
        // The warehouse is passed as a store so Encabezado prints its address and phone, each
        // falling back to the company's. A missing id reads as 0.
        var puenteBodega = new ControladorPos.TiendaMueb((long)CampoNumero(sale, "id"), CampoTextoONulo(sale, "nombre")!,
            CampoTextoONulo(sale, "direccion"), CampoTextoONulo(sale, "telefono"));
        var b = Encabezado(boot, puenteBodega, "CONDUCE DE ENTREGA");
        b.Add(Campo("Conduce", CampoTextoONulo(e, "numero")!));
        var f = CampoObjeto(e, "factura");
        if (f.ValueKind == JsonValueKind.Object)
            b.Add(Campo("Factura", string.Join(" · ", new[] { CampoTextoONulo(f, "numero"), CampoTextoONulo(f, "encf") }.Where(x => !string.IsNullOrWhiteSpace(x)))));
        var sep = CampoObjeto(e, "separado");
        if (sep.ValueKind == JsonValueKind.Object)
            b.Add(Campo("Separado", CampoTextoONulo(sep, "numero")!));
        // A missing date leaves only " · " and the time slot. Any slot other than MANANA or TARDE,
        // or none, prints "a cualquier hora".
        b.Add(Campo("Entregar el", Fecha(CampoTextoONulo(e, "fecha"), false) + " · " + Tanda(CampoTextoONulo(e, "tanda")!)));
        var vendio = CampoTextoONulo(e, "vendio");
        // Shown only when the selling store's name differs from the warehouse's.
        if (vendio is not null && vendio != puenteBodega.Nombre) b.Add(Campo("Vendido en", vendio));
        b.Add(Linea());

        var cliente = CampoObjeto(e, "cliente");
        b.Add(Campo("Cliente", CampoTextoONulo(cliente, "nombre")!));
        // The delivery's own phone wins over the customer's.
        b.Add(Campo("Teléfono", CampoTextoONulo(e, "telefono") ?? CampoTextoONulo(cliente, "telefono")!));
        b.Add(Campo("Dirección", CampoTextoONulo(e, "direccion")!));
        var sector = CampoTextoONulo(e, "sector"); if (sector is not null) b.Add(Campo("Sector", sector));
        var referencia = CampoTextoONulo(e, "referencia"); if (referencia is not null) b.Add(Campo("Referencia", referencia));
        var recibe = CampoTextoONulo(e, "recibe"); if (recibe is not null) b.Add(Campo("Recibe", recibe));
        b.Add(Linea());

        b.Add(Texto(Fila("Cant. Artículo", "", ancho), true));
        foreach (var l in Lista(e, "lineas"))
            b.Add(Texto($"{Cant(CampoNumero(l, "cantidad")),5} {CampoTextoONulo(l, "descripcion")}"));
        b.Add(Linea());
        // Only a JSON true prints this line; the string "true" or 1 does not.
        if (CampoObjeto(e, "armado").ValueKind == JsonValueKind.True) b.Add(Texto("SE ARMA EN CASA DEL CLIENTE", true));
        if (CampoTextoONulo(e, "nota") is { } nota) b.Add(Campo("Nota", nota));
        if (CampoTextoONulo(e, "chofer") is { } chofer) b.Add(Campo("Chofer", chofer));
        b.Add(Texto("Revise la mercancía al recibirla. Firmar es aceptar que llegó completa y en buen estado."));
        Firmas(b, "Recibido conforme (nombre y cédula)", "Entregado por");
        b.Add(Pie(copia));
        // A delivery note carries no amount, so the report total is 0.
        return Reporte("CONDUCE DE ENTREGA", boot, cajero, 0, b);
    }

    // -------- Estado de cuenta --------

    /// <summary>Todo lo que el cliente lleva sin pagar (planes y separados), por cliente.
    /// Las cuotas pendientes vienen por plan; por cliente salen los planes con sus atrasadas.</summary>
    public static ReporteGeneral EstadoCuenta(JsonElement c, Bootstrap boot,
        ControladorPos.TiendaMueb tienda, string cajero, int ancho)
    {
        var b = Encabezado(boot, tienda, "ESTADO DE CUENTA");
        var cli = CampoObjeto(c, "cliente");
        b.Add(Campo("Cliente", CampoTextoONulo(cli, "nombre")!));
        if (CampoTextoONulo(cli, "rnc_cedula") is { } ced) b.Add(Campo("Cédula/RNC", ced));
        b.Add(Campo("Fecha", DateTime.Now.ToString("dd/MM/yyyy HH:mm", Rd)));
        b.Add(Linea());
        b.Add(Texto(Fila("TOTAL QUE DEBE", Monto(CampoNumero(c, "debe")), ancho), true));
        b.Add(Texto(Fila("Vencido", Monto(CampoNumero(c, "vencido")), ancho)));
        if (CampoNumero(c, "mora") > 0) b.Add(Texto(Fila("Mora", Monto(CampoNumero(c, "mora")), ancho)));

        foreach (var p in Lista(c, "planes"))
        {
            var fac = CampoObjeto(p, "factura");
            b.Add(new LayoutBlock { type = "divider", value = "=" });
            b.Add(Texto("PLAN · FACTURA " + CampoTextoONulo(fac, "numero"), true));
            if (CampoTextoONulo(p, "productos") is { Length: > 0 } art) b.Add(Texto(art));
            b.Add(Texto(Fila("Total " + Monto(CampoNumero(p, "total")) + " · pagado", Monto(CampoNumero(p, "pagado")), ancho)));
            b.Add(Texto(Fila("Debe", Monto(CampoNumero(p, "debe")), ancho), true));
            if (CampoNumero(p, "vencido") > 0)
                b.Add(Texto(Fila($"Vencido ({(int)CampoNumero(p, "atrasadas")} cuota/s)", Monto(CampoNumero(p, "vencido")), ancho)));
            if (CampoNumero(p, "mora") > 0) b.Add(Texto(Fila("Mora", Monto(CampoNumero(p, "mora")), ancho)));
            // Paid instalments are left out. The state is cut to 10 characters on wide paper and 4
            // on narrow, and the amount is what still falls due on each.
            foreach (var q in Lista(p, "cuotas").Where(q => CampoTextoONulo(q, "estado") != "PAGADA"))
                b.Add(Texto(Fila($"{(int)CampoNumero(q, "numero"),3} {Fecha(CampoTextoONulo(q, "fecha"), false)} {Estado(CampoTextoONulo(q, "estado") ?? "")[..Math.Min(ancho >= 60 ? 10 : 4, Estado(CampoTextoONulo(q, "estado") ?? "").Length)]}", Monto(CampoNumero(q, "falta")), ancho)));
        }

        foreach (var s in Lista(c, "separados"))
        {
            b.Add(new LayoutBlock { type = "divider", value = "=" });
            // Marked only when vencido is JSON true.
            b.Add(Texto("SEPARADO " + CampoTextoONulo(s, "numero") + (CampoObjeto(s, "vencido").ValueKind == JsonValueKind.True ? " (VENCIDO)" : ""), true));
            b.Add(Texto(Fila("Total", Monto(CampoNumero(s, "total")), ancho)));
            b.Add(Texto(Fila("Abonado", Monto(CampoNumero(s, "abonado")), ancho)));
            b.Add(Texto(Fila("Falta", Monto(CampoNumero(s, "falta")), ancho), true));
            var vence = Fecha(CampoTextoONulo(s, "vence"), false);
            if (vence is not null) b.Add(Campo("Vence", vence));
        }

        b.Add(Linea());
        b.Add(Pie("Este estado no es una factura"));
        b.Add(Pie("Impreso por " + cajero));
        return Reporte("ESTADO DE CUENTA", boot, cajero, CampoNumero(c, "debe"), b);
    }

    // -------- Remisión de traslado entre tiendas --------

    /// <param name="recibido">false = la del despacho (sale con la mercancía); true = la del recibo
    /// en la tienda destino, con lo que efectivamente llegó</param>
    public static ReporteGeneral Traslado(JsonElement t, Bootstrap boot, string cajero, bool recibido,
        string? copia, int ancho)
    {
        var o = CampoObjeto(t, "origen");
        var d = CampoObjeto(t, "destino");
        // No store is passed, so the address and phone come from the company.
        var b = Encabezado(boot, null, recibido ? "RECIBO DE TRASLADO" : "TRASLADO ENTRE TIENDAS");
        b.Add(Campo("Traslado", CampoTextoONulo(t, "numero")!));
        b.Add(Campo("Sale de", CampoTextoONulo(o, "nombre")!));
        b.Add(Campo("Va para", CampoTextoONulo(d, "nombre")!));
        if (CampoTextoONulo(d, "direccion") is { } dir) b.Add(Campo("Dirección", dir));
        // Uses the received or sent timestamp with its time; when it is missing, the current time
        // prints.
        b.Add(Campo(recibido ? "Recibido" : "Enviado",
            Fecha(CampoTextoONulo(t, recibido ? "recibido_en" : "enviado_en"), true) ?? DateTime.Now.ToString("dd/MM/yyyy HH:mm", Rd)));
        b.Add(Linea());
        b.Add(Texto(recibido ? Fila("Artículo", "Env/Rec", ancho) : Fila("Artículo", "Cant.", ancho), true));
        foreach (var l in Lista(t, "lineas"))
        {
            // On receipt both quantities show as sent/received, for example 5/4.
            var cant = recibido ? Cant(CampoNumero(l, "cantidad")) + "/" + Cant(CampoNumero(l, "recibida")) : Cant(CampoNumero(l, "cantidad"));
            b.Add(Texto(Fila(CampoTextoONulo(l, "descripcion") ?? "", cant, ancho)));
            if (recibido && CampoTextoONulo(l, "nota") is { } nota) b.Add(Texto("  " + nota));
        }
        b.Add(Linea());
        if (CampoTextoONulo(t, recibido ? "nota_recibo" : "nota") is { } nt) b.Add(Campo("Nota", nt));
        Firmas(b, recibido ? "Recibido por" : "Despachado por", recibido ? "Entregado por (chofer)" : "Transporta (chofer)");
        if (copia is not null) b.Add(Pie(copia));
        b.Add(Pie("Caja: " + cajero));
        return Reporte(recibido ? "RECIBO DE TRASLADO" : "TRASLADO", boot, cajero, 0, b);
    }

    // -------- piezas comunes --------

    private static List<LayoutBlock> Encabezado(Bootstrap boot, ControladorPos.TiendaMueb? tienda, string titulo)
    {
        var e = boot.Empresa;
        var b = new List<LayoutBlock>
        {
            new() { type = "header", value = e?.NombreComercial ?? e?.RazonSocial ?? "" }
        };
        if (e is not null)
        {
            // The legal name goes under the trade name only when the two differ.
            if (!string.IsNullOrWhiteSpace(e.NombreComercial) && e.NombreComercial != e.RazonSocial)
                b.Add(Texto(e.RazonSocial));
            b.Add(Texto("RNC: " + e.Rnc));
        }
        if (!string.IsNullOrWhiteSpace(tienda?.Nombre)) b.Add(Texto(tienda!.Nombre, true));
        // Address and phone fall back separately. A store with a phone but no address prints the
        // company's address with the store's phone.
        var dir = string.IsNullOrWhiteSpace(tienda?.Direccion) ? e?.Direccion : tienda!.Direccion;
        var tel = string.IsNullOrWhiteSpace(tienda?.Telefono) ? e?.Telefono : tienda!.Telefono;
        if (!string.IsNullOrWhiteSpace(dir)) b.Add(Texto(dir!));
        if (!string.IsNullOrWhiteSpace(tel)) b.Add(Texto("Tel.: " + tel));
        b.Add(Linea());
        b.Add(new LayoutBlock { type = "subheader", value = titulo, bold = true });
        return b;
    }

    /// <summary>
    /// Total and subtotal carry the same figure.
    /// </summary>
    private static ReporteGeneral Reporte(string nombre, Bootstrap boot, string cajero, decimal total, List<LayoutBlock> b) =>
        new()
        {
            reporte = nombre, empresa = boot.Empresa?.RazonSocial, cajero = cajero,
            total = total, subtotal = total, layout = b,
        };

    private static void Firmas(List<LayoutBlock> b, params string[] quienes)
    {
        foreach (var q in quienes)
        {
            // Two blank lines leave room to sign above the rule; each signer gets a separate
            // block.
            b.Add(new LayoutBlock { type = "divider", value = " " });
            b.Add(new LayoutBlock { type = "divider", value = " " });
            b.Add(Pie("_______________________________"));
            b.Add(Pie(q));
        }
    }

    private static LayoutBlock Campo(string etiqueta, string valor) => new() { type = "field", label = etiqueta, value = valor ?? "" };
    private static LayoutBlock Texto(string valor, bool negrita = false) => new() { type = "text", value = valor, bold = negrita };
    private static LayoutBlock Linea() => new() { type = "divider", value = "-" };
    private static LayoutBlock Pie(string valor) => new() { type = "footer", value = valor };

    private static string Monto(decimal v) => v.ToString("N2", Rd);
    /// <summary>
    /// Drops trailing zeros, so 2 prints as 2 and 1.50 as 1.5.
    /// </summary>
    private static string Cant(decimal v) => v.ToString("0.##", Rd);

    /// <summary>Dos columnas en un ancho de ancho caracteres: lo de la izquierda pegado al borde y
    /// lo de la derecha alineado al final,
    /// que es como se leen las cuentas en un ticket.</summary>
    private static string Fila(string izq, string der, int ancho)
    {
        // Keeps at least one space between the columns. With ancho 32 and an 8-character amount,
        // the left part is cut to 23 characters. A right part wider than ancho on its own makes
        // the line wider than ancho.
        var espacio = Math.Max(1, ancho - der.Length - 1);
        if (izq.Length > espacio) izq = izq[..espacio];
        return izq + new string(' ', Math.Max(1, ancho - izq.Length - der.Length)) + der;
    }

    private static string Frecuencia(string f) => f switch
    {
        "SEMANAL" => "Semanal",
        "QUINCENAL" => "Quincenal",
        "MENSUAL" => "Mensual",
        _ => f,
    };

    private static string Tanda(string t) => t switch
    {
        "MANANA" => "en la mañana",
        "TARDE" => "en la tarde",
        _ => "a cualquier hora",
    };

    private static string Estado(string e) => e switch
    {
        "PAGADA" => "PAGADA",
        "ATRASADA" => "ATRASADA",
        "PROXIMA" => "PROXIMA",
        "PENDIENTE" => "PENDIENTE",
        _ => e,
    };

    private static string? Fecha(string? iso, bool hora = false)
    {
        // Blank gives null so callers can skip the field.
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // Text that does not parse is printed as it came rather than dropped.
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d))
            return iso;
        // A date-only string of 10 characters keeps its calendar day as written. Anything longer
        // carries a time or offset and is shown in local time, so a bare date is not shifted a
        // day.
        var t = iso.Length > 10 ? d.LocalDateTime : d.DateTime;
        return t.ToString(hora ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy", Rd);
    }

    /// <summary>
    /// Gives an Undefined element for a missing property or a non-object parent, so lookups chain
    /// through missing parts without throwing. CampoTextoONulo, CampoNumero and Lista all build on this.
    /// </summary>
    private static JsonElement CampoObjeto(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) ? v : default;

    private static string? CampoTextoONulo(JsonElement e, string n)
    {
        var v = CampoObjeto(e, n);
        // Blank strings count as missing.
        return v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString() : null;
    }

    private static decimal CampoNumero(JsonElement e, string n)
    {
        var v = CampoObjeto(e, n);
        // Anything but a JSON number, a numeric string included, reads as 0.
        return v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;
    }

    private static IEnumerable<JsonElement> Lista(JsonElement e, string n)
    {
        var v = CampoObjeto(e, n);
        return v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList() : new List<JsonElement>();
    }

    /// <summary>Redondeo a centavos, el mismo que usa el web.</summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
