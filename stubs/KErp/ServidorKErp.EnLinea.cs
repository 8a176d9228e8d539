// Stands in for the K-ERP server: the lookups and actions a till can only do online (customers, the
// DGII registry, invoices to return, credit-note balances and reservations, receivables and their
// collection, approved quotes), each computed from the data file and from what the tills uploaded.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SytaNor.KErp;

public sealed partial class ServidorKErp
{
    /// <summary>Días que da el ERP para pagar una factura a crédito.</summary>
    const int DiasCredito = 30;
    /// <summary>Lo que el saldo de una nota queda apartado para una venta que todavía no ha subido.</summary>
    static readonly TimeSpan DuracionReserva = TimeSpan.FromMinutes(30);

    // ---- Clientes y padrón.

    /// <summary>Alta desde la caja. El uuid es el de la caja: si luego sube el mismo cliente (o se repite el alta), es el mismo.</summary>
    [Ruta("POST", "clientes")]
    object CrearCliente(Peticion p)
    {
        var c = p.Cuerpo as JsonObject ?? throw new ErrorKErp(400, "DATOS_INVALIDOS", "Faltan los datos del cliente.");
        var uuid = Txt(c["uuid"]) ?? throw new ErrorKErp(400, "DATOS_INVALIDOS", "Falta el uuid del cliente.");
        if (!Documentos("clientes").TryGetValue(uuid, out var doc))
        {
            var (id, existente) = AltaCliente(c);
            Documentos("clientes")[uuid] = doc = Nuevo(p.Dispositivo, c.DeepClone().AsObject(),
                new JsonObject { ["ok"] = true, ["reintentar"] = false, ["id"] = id, ["existente"] = existente });
        }
        var cliente = Registro("clientes", Lng(doc.Resultado["id"]))?.DeepClone().AsObject()
            ?? throw new ErrorKErp(404, "CLIENTE_NO_ENCONTRADO", "El cliente ya no existe en K-ERP.");
        cliente["existente"] = Bool(doc.Resultado["existente"]);
        return cliente;
    }

    [Ruta("GET", "padron/{rnc}")]
    object Padron(Peticion p) => Lista("padron").FirstOrDefault(x => Txt(x["rnc_cedula"]) == p.Ruta["rnc"])
        ?? throw new ErrorKErp(404, "NO_ENCONTRADO", $"El RNC o cédula {p.Ruta["rnc"]} no aparece en el padrón de la DGII.");

    // ---- Facturas a devolver y notas de crédito.

    /// <summary>Una factura de cualquier caja por e-NCF o número de ticket, con lo que ya se le devolvió.</summary>
    [Ruta("GET", "facturas/buscar")]
    object BuscarFactura(Peticion p)
    {
        var q = (p.Query["q"] ?? "").Trim().ToUpperInvariant();
        var v = Documentos("ventas").Values.FirstOrDefault(x => q != "" &&
                (Txt(x.Datos["encf"])?.ToUpperInvariant() == q || Txt(x.Datos["numero"])?.ToUpperInvariant() == q))
            ?? throw new ErrorKErp(404, "FACTURA_NO_ENCONTRADA", $"No hay ninguna factura {q}.");
        var encf = Txt(v.Datos["encf"]);
        var notas = NotasDe(encf).ToList();
        var devueltas = notas.SelectMany(n => Lineas(n.Datos)).ToList();
        return new
        {
            uuid = Txt(v.Datos["uuid"]), numero = Txt(v.Datos["numero"]), encf, fecha = Dia(v.Datos["fecha"]),
            cliente = ClienteRef(LngN(v.Datos["cliente_id"])), total = Dec(v.Datos["total"]),
            devuelto = notas.Sum(n => Dec(n.Datos["total"])), credito = Dec(v.Datos["saldo"]) > 0.05m,
            lineas = Lineas(v.Datos).Select(l =>
            {
                var o = l.DeepClone().AsObject();
                o["devuelta"] = devueltas.Where(d => LngN(d["producto_id"]) == LngN(l["producto_id"]) && Txt(d["descripcion"]) == Txt(l["descripcion"])
                    && LngN(d["presentacion_id"]) == LngN(l["presentacion_id"])).Sum(d => Dec(d["cantidad"]));
                return o;
            }).ToList(),
        };
    }

    [Ruta("GET", "notas-credito/{ncf}")]
    object NotaCredito(Peticion p)
    {
        var (nota, saldo) = SaldoNota(p.Ruta["ncf"], null);
        return new
        {
            ncf = Txt(nota.Datos["encf"]), cliente = ClienteRef(LngN(Factura(Txt(nota.Datos["factura_encf"]))?.Datos["cliente_id"])),
            total = Dec(nota.Datos["total"]), saldo_disponible = saldo,
        };
    }

    /// <summary>Aparta saldo de la nota para una venta; una reserva nueva de la misma venta reemplaza la anterior.</summary>
    [Ruta("POST", "notas-credito/{ncf}/reservar")]
    object ReservarNota(Peticion p)
    {
        var monto = Math.Round(Dec(p.Cuerpo?["monto"]), 2);
        var venta = Txt(p.Cuerpo?["venta_uuid"]);
        if (monto <= 0 || string.IsNullOrWhiteSpace(venta))
            throw new ErrorKErp(422, "DATOS_INVALIDOS", "Indique el monto a usar y la venta.");
        if (Documentos("ventas").ContainsKey(venta!))
            throw new ErrorKErp(409, "VENTA_YA_RECIBIDA", "Esa venta ya se registró; no se le puede apartar saldo.");
        var (nota, saldo) = SaldoNota(p.Ruta["ncf"], venta);
        var ncf = Txt(nota.Datos["encf"])!;
        if (monto > saldo)
            throw new ErrorKErp(422, "SALDO_INSUFICIENTE", $"La nota de crédito {ncf} tiene RD$ {Monto(saldo)} disponible.");
        var expira = Ahora() + DuracionReserva;
        Documentos("reservas")[venta + "|" + ncf] = Nuevo(p.Dispositivo,
            new JsonObject { ["ncf"] = ncf, ["venta_uuid"] = venta, ["monto"] = monto, ["expira_en"] = expira.ToString("o") }, new JsonObject());
        return new { ncf, monto, saldo_disponible = saldo - monto, expira_en = expira };
    }

    /// <summary>
    /// La nota por su NCF y lo que le queda. Solo una nota dada como crédito a favor tiene saldo (no una
    /// reembolsada, ni la que rebajó una factura a crédito): su total menos lo pagado con ella en las ventas
    /// recibidas y lo apartado, sin vencer, para ventas que aún no llegan (menos la de <paramref name="venta"/>).
    /// </summary>
    (Documento Nota, decimal Saldo) SaldoNota(string ncf, string? venta)
    {
        ncf = ncf.Trim().ToUpperInvariant();
        var nota = Documentos("devoluciones").Values.FirstOrDefault(d => Txt(d.Datos["encf"])?.ToUpperInvariant() == ncf)
            ?? throw new ErrorKErp(404, "NOTA_NO_ENCONTRADA", $"No hay ninguna nota de crédito {ncf}.");
        if (Txt(nota.Datos["reembolso"]) != "CREDITO" || Dec(Factura(Txt(nota.Datos["factura_encf"]))?.Datos["saldo"]) > 0.05m)
            return (nota, 0m);
        var formas = Lista("formas_pago").Where(f => Txt(f["codigo"]) == "06").Select(f => Lng(f["id"])).ToList();
        var usado = Documentos("ventas").Values.SelectMany(v => (v.Datos["pagos"] as JsonArray ?? []).OfType<JsonObject>())
            .Where(x => formas.Contains(Lng(x["forma_pago_id"])) && Txt(x["referencia"])?.Trim().ToUpperInvariant() == ncf)
            .Sum(x => Dec(x["monto"]));
        var apartado = Documentos("reservas").Values.Select(r => r.Datos)
            .Where(r => Txt(r["ncf"]) == ncf && Txt(r["venta_uuid"]) is { } u && u != venta && !Documentos("ventas").ContainsKey(u)
                        && DateTimeOffset.Parse(Txt(r["expira_en"])!, CultureInfo.InvariantCulture) > Ahora())
            .Sum(r => Dec(r["monto"]));
        return (nota, Math.Max(0m, Dec(nota.Datos["total"]) - usado - apartado));
    }

    Documento? Factura(string? encf) => Documentos("ventas").Values.FirstOrDefault(v => Txt(v.Datos["encf"]) == encf);

    IEnumerable<Documento> NotasDe(string? encf) => Documentos("devoluciones").Values.Where(d => Txt(d.Datos["factura_encf"]) == encf);

    // ---- Cuentas por cobrar. El id de factura del ERP es la posición (desde 1) de la venta en el orden en que llegó.

    List<Documento> Facturas() => Documentos("ventas").Values.ToList();

    /// <summary>Lo que se debe de una factura: su saldo al venderse, menos lo cobrado y las notas que la rebajaron.</summary>
    decimal SaldoFactura(long id, Documento v) => Math.Max(0m, Dec(v.Datos["saldo"])
        - Documentos("cobros").Values.SelectMany(c => (c.Resultado["abonos"] as JsonArray ?? []).OfType<JsonObject>())
            .Where(a => Lng(a["factura_id"]) == id).Sum(a => Dec(a["monto"]))
        - NotasDe(Txt(v.Datos["encf"])).Where(n => Txt(n.Datos["reembolso"]) == "CREDITO").Sum(n => Dec(n.Datos["total"])));

    [Ruta("GET", "cobros/pendientes")]
    object CobrosPendientes(Peticion p)
    {
        var id = long.TryParse(p.Query["cliente_id"], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
        var cliente = ClienteRef(id) ?? throw new ErrorKErp(404, "CLIENTE_NO_ENCONTRADO", "El cliente no existe en K-ERP.");
        var facturas = Facturas().Select((v, i) => (Id: i + 1L, Venta: v.Datos, Saldo: SaldoFactura(i + 1L, v)))
            .Where(f => LngN(f.Venta["cliente_id"]) == id && f.Saldo > 0.005m)
            .Select(f =>
            {
                var fecha = Dia(f.Venta["fecha"]);
                var vence = DateTime.ParseExact(fecha, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(DiasCredito)
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return new
                {
                    id = f.Id, uuid = Txt(f.Venta["uuid"]), numero = Txt(f.Venta["numero"]), encf = Txt(f.Venta["encf"]),
                    fecha, vence, vencida = string.CompareOrdinal(vence, Hoy()) < 0, total = Dec(f.Venta["total"]), saldo = f.Saldo,
                };
            }).ToList();
        return new { cliente, facturas, total = facturas.Sum(f => f.saldo) };
    }

    /// <summary>Aplica un cobro a facturas de un cliente; en efectivo, el ingreso queda en el turno. Un reintento recibe el mismo recibo.</summary>
    [Ruta("POST", "cobros")]
    object Cobrar(Peticion p)
    {
        var c = p.Cuerpo as JsonObject ?? throw new ErrorKErp(400, "DATOS_INVALIDOS", "Faltan los datos del cobro.");
        var uuid = Txt(c["uuid"]) ?? throw new ErrorKErp(400, "DATOS_INVALIDOS", "Falta el uuid del cobro.");
        if (Documentos("cobros").TryGetValue(uuid, out var ya)) return ya.Resultado;
        var turno = Txt(c["turno_uuid"]);
        Turno(p.Dispositivo, turno);
        var forma = Lista("formas_pago").FirstOrDefault(f => Lng(f["id"]) == Lng(c["forma_pago_id"]) && Bool(f["is_active"]))
            ?? throw new ErrorKErp(422, "FORMA_PAGO_INVALIDA", "La forma de pago no existe.");
        if (Txt(forma["codigo"]) == "04") throw new ErrorKErp(422, "FORMA_PAGO_INVALIDA", "No se puede cobrar a crédito.");

        var facturas = Facturas();
        var abonos = new JsonArray();
        long? clienteId = null;
        foreach (var a in (c["aplicaciones"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var id = Lng(a["factura_id"]);
            var v = id >= 1 && id <= facturas.Count ? facturas[(int)id - 1]
                : throw new ErrorKErp(404, "FACTURA_NO_ENCONTRADA", $"La factura {id} no existe.");
            var numero = Txt(v.Datos["numero"]);
            if (Txt(a["encf"]) is { } encf && encf != Txt(v.Datos["encf"]))
                throw new ErrorKErp(422, "DATOS_INVALIDOS", $"El e-NCF {encf} no es el de la factura {numero}.");
            if (abonos.Count > 0 && LngN(v.Datos["cliente_id"]) != clienteId)
                throw new ErrorKErp(422, "DATOS_INVALIDOS", "Un cobro es de las facturas de un solo cliente.");
            clienteId = LngN(v.Datos["cliente_id"]);
            var saldo = SaldoFactura(id, v) - abonos.OfType<JsonObject>().Where(x => Lng(x["factura_id"]) == id).Sum(x => Dec(x["monto"]));
            var monto = Math.Round(Dec(a["monto"]), 2);
            if (monto <= 0 || monto > saldo)
                throw new ErrorKErp(422, "ABONO_INVALIDO",
                    $"El abono a la factura {numero} debe ser mayor que cero y no pasar de su saldo (RD$ {Monto(saldo)}).");
            abonos.Add(new JsonObject
            {
                ["uuid"] = Guid.NewGuid().ToString(), ["factura_id"] = id, ["numero"] = numero, ["encf"] = Txt(v.Datos["encf"]),
                ["monto"] = monto, ["saldo"] = saldo - monto,
            });
        }
        if (abonos.Count == 0) throw new ErrorKErp(422, "DATOS_INVALIDOS", "Indique a qué facturas abona.");

        var total = abonos.OfType<JsonObject>().Sum(x => Dec(x["monto"]));
        var recibo = Numero("cobros", "RC");
        var movimiento = Txt(forma["codigo"]) == "01" ? Txt(c["movimiento_uuid"]) : null;
        var resultado = Nodo(new
        {
            uuid, recibo, fecha = Ahora(), cliente = ClienteRef(clienteId),
            forma_pago = new { id = Lng(forma["id"]), codigo = Txt(forma["codigo"]), descripcion = Txt(forma["descripcion"]) },
            referencia = Txt(c["referencia"]), total, movimiento = movimiento is null ? null : new { uuid = movimiento, monto = total }, abonos,
        });
        Documentos("cobros")[uuid] = Nuevo(p.Dispositivo, c.DeepClone().AsObject(), resultado);
        if (movimiento is not null)
            Documentos("movimientos")[movimiento] = Nuevo(p.Dispositivo, new JsonObject
            {
                ["uuid"] = movimiento, ["turno_uuid"] = turno, ["tipo"] = "INGRESO", ["monto"] = total,
                ["descripcion"] = "Cobro CxC " + recibo, ["user_id"] = LngN(c["user_id"]), ["fecha"] = Ahora().ToString("o"),
            }, new JsonObject { ["ok"] = true, ["reintentar"] = false });
        return resultado;
    }

    // ---- Cotizaciones aprobadas.

    /// <summary>
    /// Las del ERP (datos) mientras ninguna caja avise que la facturó, y las que las cajas subieron aprobadas,
    /// con el id y número que el ERP les dio; <c>q</c> busca en número, cliente y nota.
    /// </summary>
    [Ruta("GET", "cotizaciones")]
    object Cotizaciones(Peticion p)
    {
        var q = (p.Query["q"] ?? "").Trim();
        var recibidas = Documentos("cotizaciones").Values.ToList();
        var delErp = Lista("cotizaciones")
            .Where(x => !recibidas.Any(r => Txt(r.Datos["estado"]) == "FACTURADA"
                                            && (Txt(r.Datos["uuid"]) == Txt(x["uuid"]) || LngN(r.Datos["erp_id"]) == Lng(x["id"]))))
            .Select(x => Cotizacion(Lng(x["id"]), Txt(x["numero"]), x));
        var deCajas = recibidas.Where(r => r.Datos["erp_id"] is null && Txt(r.Datos["estado"]) == "APROBADA")
            .Select(r => Cotizacion(Lng(r.Resultado["id"]), Txt(r.Resultado["numero"]), r.Datos));
        return new
        {
            cotizaciones = delErp.Concat(deCajas).Where(x => q == "" || new[] { (string?)x["numero"], (string?)x["cliente"]?["nombre"], (string?)x["nota"] }
                .Any(t => t?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)).ToList(),
        };
    }

    /// <summary>La cotización como la lee la caja. El descuento de cada línea va por unidad; los totales, si no vienen, salen de las líneas.</summary>
    JsonObject Cotizacion(long id, string? numero, JsonObject x)
    {
        var lineas = Lineas(x).ToList();
        var valido = Dia(x["valido_hasta"]);
        var descuento = x["descuento"] is { } d ? Dec(d) : lineas.Sum(l => Dec(l["descuento"]));
        return Nodo(new
        {
            id, uuid = Txt(x["uuid"]), numero, fecha = Dia(x["fecha"]), valido_hasta = valido,
            vencida = string.CompareOrdinal(valido, Hoy()) < 0, cliente = ClienteRef(LngN(x["cliente_id"])), nota = Txt(x["nota"]),
            subtotal = x["subtotal"] is { } s ? Dec(s) : lineas.Sum(l => Dec(l["cantidad"]) * Dec(l["precio"])) - descuento,
            descuento, itbis = x["itbis"] is { } i ? Dec(i) : lineas.Sum(l => Dec(l["impuesto"])),
            total = x["total"] is { } t ? Dec(t) : lineas.Sum(l => Dec(l["total"])),
            lineas = lineas.Select(l => new
            {
                producto_id = LngN(l["producto_id"]),
                codigo = LngN(l["producto_id"]) is { } pid ? Txt(Registro("productos", pid)?["codigo"]) : null,
                descripcion = Txt(l["descripcion"]), cantidad = Dec(l["cantidad"]), precio = Dec(l["precio"]),
                descuento = Dec(l["cantidad"]) == 0 ? 0 : Math.Round(Dec(l["descuento"]) / Dec(l["cantidad"]), 2),
                impuesto = Dec(l["impuesto"]), total = Dec(l["total"]),
            }),
        });
    }

    /// <summary>Un documento ya recibido que vuelve: una cotización trae su estado nuevo (APROBADA → FACTURADA); lo demás es un reenvío.</summary>
    JsonObject Reenvio(string tipo, Documento ya, JsonObject doc)
    {
        if (tipo == "cotizaciones" && Txt(doc["estado"]) is { } estado) ya.Datos["estado"] = estado;
        return ya.Resultado;
    }

    // ---- Ayudas.

    object? ClienteRef(long? id) => id is { } i && Registro("clientes", i) is { } c
        ? new { id = i, nombre = Txt(c["nombre"]), rnc_cedula = Txt(c["rnc_cedula"]) } : null;

    /// <summary>El día en República Dominicana (yyyy-MM-dd) de una fecha ISO; una que ya es un día queda igual.</summary>
    static string Dia(JsonNode? n) => Txt(n) is { Length: > 10 } s
        ? DateTimeOffset.Parse(s, CultureInfo.InvariantCulture).ToOffset(TimeSpan.FromHours(-4)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        : Txt(n) ?? "";
}
