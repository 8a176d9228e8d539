// Stands in for the K-ERP server's furniture module (muebleria/*): customers' accounts and credit files,
// instalment plans made from the credit sales the tills upload (late fees per mora_pct and dias_gracia),
// layaways with their deposits, deliveries, and transfers between the stores' warehouses, each answered
// from what the server keeps.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SytaNor.KErp;

public sealed partial class ServidorKErp
{
    // Lo que guarda la mueblería, por uuid (o por id) en los documentos del estado.
    const string MPlanes = "mueb_planes", MPagosPlan = "mueb_pagos", MSeparados = "mueb_separados", MAbonos = "mueb_abonos",
        MEntregas = "mueb_entregas", MTraslados = "mueb_traslados", MCreditos = "mueb_creditos", MExistencias = "mueb_existencias";

    // ---- Cuenta del cliente, expediente de crédito y existencias por tienda.

    /// <summary>Lo que el cliente debe: sus planes sin saldar y sus separados abiertos.</summary>
    [Ruta("GET", "muebleria/clientes/{id}/cuenta")]
    object Cuenta(Peticion p)
    {
        var id = IdCliente(p.Ruta["id"]);
        var planes = Documentos(MPlanes).Values.Select(x => x.Datos)
            .Where(x => Lng(x["cliente_id"]) == id && Documentos("ventas").ContainsKey(Txt(x["venta_uuid"])!))
            .Select(VistaPlan).Where(x => Dec(x["debe"]) > 0).ToList();
        var separados = Documentos(MSeparados).Values.Select(x => x.Datos)
            .Where(x => Lng(x["cliente_id"]) == id && Txt(x["estado"]) == "ACTIVO").Select(VistaSeparado).ToList();
        return new
        {
            cliente = ClienteMueb(id), credito = Documentos(MCreditos).TryGetValue(id.ToString(CultureInfo.InvariantCulture), out var c) ? c.Datos : null,
            debe = planes.Sum(x => Dec(x["debe"])) + separados.Sum(x => Dec(x["falta"])),
            vencido = planes.Sum(x => Dec(x["vencido"])), mora = planes.Sum(x => Dec(x["mora"])), planes, separados,
        };
    }

    /// <summary>El expediente de crédito del cliente (lo que mande la caja); lo nuevo se suma a lo que ya tenía.</summary>
    [Ruta("PUT", "muebleria/clientes/{id}/credito")]
    object GuardarCredito(Peticion p)
    {
        var id = IdCliente(p.Ruta["id"]).ToString(CultureInfo.InvariantCulture);
        var nuevo = p.Cuerpo as JsonObject ?? throw new ErrorKErp(422, "DATOS_INVALIDOS", "Faltan los datos del crédito.");
        var credito = Documentos(MCreditos).TryGetValue(id, out var ya) ? ya.Datos : new JsonObject();
        foreach (var kv in nuevo.ToList()) credito[kv.Key] = kv.Value?.DeepClone();
        credito["actualizado_en"] = Ahora().ToString("o", CultureInfo.InvariantCulture);
        Documentos(MCreditos)[id] = Nuevo(p.Dispositivo, credito);
        return new { cliente = ClienteMueb(long.Parse(id, CultureInfo.InvariantCulture)), credito };
    }

    /// <summary>Cuánto hay de cada producto en cada tienda.</summary>
    [Ruta("GET", "muebleria/existencias")]
    object ExistenciasPorTienda(Peticion p)
    {
        var productos = new JsonObject();
        foreach (var t in (p.Query["productos"] ?? "").Split(','))
            if (long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && Registro("productos", id) is { } prod)
            {
                var tiendas = Lista("almacenes").Select(a => new { id = Lng(a["id"]), nombre = Txt(a["nombre"]), cantidad = ExistenciaMueb(Lng(a["id"]), id) }).ToList();
                productos[id.ToString(CultureInfo.InvariantCulture)] = Nodo(new
                {
                    id, descripcion = Txt(prod["descripcion"]), total = tiendas.Sum(x => x.cantidad), almacenes = tiendas,
                });
            }
        return new { productos };
    }

    // ---- MPlanes a plazos: salen de las ventas a crédito con su "muebleria".

    /// <summary>
    /// Lo llama la recepción de una venta: si trae su plan, queda como plan de la cuenta del cliente (y su
    /// entrega, si la trae). Se cuenta solo cuando la venta queda recibida; un reenvío lo reemplaza.
    /// </summary>
    void VentaMuebleria(string venta, JsonObject doc, Dispositivo d)
    {
        if (doc["muebleria"] is not JsonObject m) return;
        var plan = m["plan"] as JsonObject ?? throw new ErrorKErp(422, "DATOS_INVALIDOS", "La venta a plazos no trae su plan.");
        var cliente = Lng(m["cliente_id"]);
        if (Registro("clientes", cliente) is null) throw new ErrorKErp(422, "CLIENTE_NO_ENCONTRADO", "El cliente de la venta a plazos no existe en K-ERP.");
        var cuotas = (plan["cuotas"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        var financiado = Dec(plan["financiado"]);
        if (cuotas.Count == 0 || cuotas.Sum(q => Dec(q["monto"])) != financiado || Math.Abs(financiado - Dec(doc["saldo"])) > 0.05m
            || Math.Abs(Dec(plan["inicial"]) + financiado - Dec(doc["total"])) > 0.05m)
            throw new ErrorKErp(422, "PLAN_NO_CUADRA", $"El plan de la venta {Txt(doc["numero"])} no cuadra con lo que quedó a crédito.");
        var uuid = Documentos(MPlanes).Values.FirstOrDefault(x => Txt(x.Datos["venta_uuid"]) == venta)?.Datos["uuid"]?.GetValue<string>()
            ?? Guid.NewGuid().ToString();
        var factura = new JsonObject { ["numero"] = Txt(doc["numero"]), ["encf"] = Txt(doc["encf"]), ["fecha"] = Txt(doc["fecha"]) };
        Documentos(MPlanes)[uuid] = Nuevo(d, Nodo(new
        {
            uuid, venta_uuid = venta, cliente_id = cliente, vendedor_id = LngN(m["vendedor_id"]), factura,
            total = Dec(doc["total"]), inicial = Dec(plan["inicial"]), financiado, frecuencia = Txt(plan["frecuencia"]),
            mora_pct = Dec(plan["mora_pct"]), dias_gracia = Lng(plan["dias_gracia"]),
            productos = string.Join(", ", Lineas(doc).Select(l => Txt(l["descripcion"]))),
            cuotas = cuotas.Select(q => new { numero = Lng(q["numero"]), fecha = Txt(q["fecha"]), monto = Dec(q["monto"]), pagado = 0m, mora_pagada = 0m }),
        }));
        if (m["entrega"] is JsonObject e)
            NuevaEntrega(d, e, cliente, Lineas(doc).Where(l => l["producto_id"] is not null), (JsonObject)factura.DeepClone(), null, venta);
    }

    /// <summary>Pago a un plan: va a las cuotas más viejas, primero a la mora de cada una y luego a la cuota.</summary>
    [Ruta("POST", "muebleria/planes/{uuid}/pagos")]
    object PagarPlan(Peticion p)
    {
        var c = CuerpoMueb(p);
        var uuid = Txt(c["uuid"]) ?? throw new ErrorKErp(422, "DATOS_INVALIDOS", "Falta el uuid del pago.");
        if (Documentos(MPagosPlan).TryGetValue(uuid, out var ya)) return ya.Resultado;
        var plan = Documentos(MPlanes).TryGetValue(p.Ruta["uuid"], out var pl) && Documentos("ventas").ContainsKey(Txt(pl.Datos["venta_uuid"])!)
            ? pl.Datos : throw new ErrorKErp(404, "PLAN_NO_ENCONTRADO", "Ese plan no existe en K-ERP.");
        var turno = Txt(c["turno_uuid"]);
        Turno(p.Dispositivo, turno);
        var forma = FormaMueb(c["forma_pago_id"]);
        var monto = R2Mueb(Dec(c["monto"]));
        var debe = Dec(VistaPlan(plan)["debe"]);
        if (monto <= 0 || monto > debe)
            throw new ErrorKErp(422, "PAGO_INVALIDO", $"El pago debe ser mayor que cero y no pasar de lo que debe el plan (RD$ {Monto(debe)}).");

        var hoy = Hoy();
        decimal resto = monto, mora = 0, capital = 0;
        var aplicado = new JsonArray();
        foreach (var q in CuotasMueb(plan))
        {
            var m = Math.Min(resto, Math.Max(0, CargoMueb(plan, q, hoy) - Dec(q["mora_pagada"])));
            var k = Math.Min(resto - m, Math.Max(0, Dec(q["monto"]) - Dec(q["pagado"])));
            if (m + k <= 0) continue;
            q["mora_pagada"] = Dec(q["mora_pagada"]) + m;
            q["pagado"] = Dec(q["pagado"]) + k;
            if (Dec(q["pagado"]) >= Dec(q["monto"]) && q["pagada_en"] is null) q["pagada_en"] = hoy;
            (resto, mora, capital) = (resto - m - k, mora + m, capital + k);
            aplicado.Add(Nodo(new { numero = Lng(q["numero"]), mora = m, capital = k }));
            if (resto <= 0) break;
        }
        var cliente = Txt(Registro("clientes", Lng(plan["cliente_id"]))?["nombre"]);
        var movimiento = EfectivoMueb(p, forma, turno, Txt(c["movimiento_uuid"]), "INGRESO", monto,
            $"Cuota factura {Txt(plan["factura"]?["numero"])} · {cliente}", LngN(c["user_id"]));
        var resultado = Nodo(new
        {
            plan = VistaPlan(plan),
            pago = new
            {
                uuid, numero = Numero(MPagosPlan, "PC"), fecha = Ahora(), monto, mora, capital, referencia = Txt(c["referencia"]),
                forma_pago = new { id = Lng(forma["id"]), codigo = Txt(forma["codigo"]), descripcion = Txt(forma["descripcion"]) },
                aplicado, movimiento,
            },
        });
        Documentos(MPagosPlan)[uuid] = Nuevo(p.Dispositivo, c.DeepClone().AsObject(), resultado);
        return resultado;
    }

    /// <summary>El plan como lo lee la caja, al día de hoy: cada cuota con lo pagado, su mora, lo que le falta y su estado.</summary>
    JsonObject VistaPlan(JsonObject plan)
    {
        var hoy = Hoy();
        decimal falta = 0, vencido = 0, mora = 0, pagado = 0;
        var atrasadas = 0;
        var cuotas = new JsonArray();
        foreach (var q in CuotasMueb(plan))
        {
            var f = Math.Max(0, Dec(q["monto"]) - Dec(q["pagado"]));
            var m = Math.Max(0, CargoMueb(plan, q, hoy) - Dec(q["mora_pagada"]));
            var atrasada = f + m > 0 && string.CompareOrdinal(Txt(q["fecha"]), hoy) < 0;
            if (atrasada) (atrasadas, vencido) = (atrasadas + 1, vencido + f);
            (falta, mora, pagado) = (falta + f, mora + m, pagado + Dec(q["pagado"]));
            cuotas.Add(Nodo(new
            {
                numero = Lng(q["numero"]), fecha = Txt(q["fecha"]), monto = Dec(q["monto"]), pagado = Dec(q["pagado"]), mora = m, falta = f,
                estado = f + m <= 0 ? "PAGADA" : atrasada ? "ATRASADA" : "PENDIENTE",
            }));
        }
        return Nodo(new
        {
            uuid = Txt(plan["uuid"]), venta_uuid = Txt(plan["venta_uuid"]), cliente_id = Lng(plan["cliente_id"]),
            cliente = Txt(Registro("clientes", Lng(plan["cliente_id"]))?["nombre"]), factura = plan["factura"]?.DeepClone(),
            total = Dec(plan["total"]), inicial = Dec(plan["inicial"]), financiado = Dec(plan["financiado"]), frecuencia = Txt(plan["frecuencia"]),
            mora_pct = Dec(plan["mora_pct"]), dias_gracia = Lng(plan["dias_gracia"]), productos = Txt(plan["productos"]),
            pagado = Dec(plan["inicial"]) + pagado, debe = falta + mora, vencido, mora, atrasadas,
            estado = falta + mora > 0 ? "ACTIVO" : "SALDADO", cuotas,
        });
    }

    /// <summary>
    /// La mora de una cuota: el mora_pct de la cuota si se pagó (o sigue sin pagarse hoy) más de dias_gracia días
    /// después de su fecha; si no, nada.
    /// </summary>
    static decimal CargoMueb(JsonObject plan, JsonObject q, string hoy)
    {
        var limite = DateTime.ParseExact(Txt(q["fecha"])!, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            .AddDays(Lng(plan["dias_gracia"])).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return string.CompareOrdinal(Txt(q["pagada_en"]) ?? hoy, limite) > 0 ? R2Mueb(Dec(q["monto"]) * Dec(plan["mora_pct"]) / 100m) : 0m;
    }

    static IEnumerable<JsonObject> CuotasMueb(JsonObject plan) =>
        (plan["cuotas"] as JsonArray ?? []).OfType<JsonObject>().OrderBy(q => Lng(q["numero"]));

    // ---- MSeparados: la mercancía apartada con abonos; se entrega cuando está saldado.

    [Ruta("POST", "muebleria/separados")]
    object Separar(Peticion p)
    {
        var c = CuerpoMueb(p);
        var uuid = Txt(c["uuid"]) ?? throw new ErrorKErp(422, "DATOS_INVALIDOS", "Falta el uuid del separado.");
        if (Documentos(MSeparados).TryGetValue(uuid, out var ya)) return ya.Resultado;
        var cliente = Lng(c["cliente_id"]);
        if (Registro("clientes", cliente) is null) throw new ErrorKErp(422, "CLIENTE_NO_ENCONTRADO", "El cliente no existe en K-ERP.");
        var lineas = Lineas(c).ToList();
        var total = R2Mueb(Dec(c["total"]));
        if (lineas.Count == 0 || total <= 0 || Math.Abs(lineas.Sum(l => Dec(l["total"])) - total) > 0.05m)
            throw new ErrorKErp(422, "DATOS_INVALIDOS", "Las líneas del separado no cuadran con su total.");
        var vence = Txt(c["vence"]) ?? DateTime.ParseExact(Hoy(), "yyyy-MM-dd", CultureInfo.InvariantCulture)
            .AddDays(Lng(_datos["muebleria"]?["vence_separado"])).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var s = Nodo(new
        {
            uuid, numero = Numero(MSeparados, "SEP"), cliente_id = cliente, fecha = Ahora(), total, vence, nota = Txt(c["nota"]),
            user_id = LngN(c["user_id"]), vendedor_id = LngN(c["vendedor_id"]), almacen_id = AlmacenDe(p.Dispositivo), estado = "ACTIVO",
            lineas = lineas.Select(l => new
            {
                producto_id = LngN(l["producto_id"]), descripcion = Txt(l["nombre"]) ?? Txt(l["descripcion"]), cantidad = Dec(l["cantidad"]),
                precio = Dec(l["precio_unitario"]), itbis = Dec(l["itbis"]), total = Dec(l["total"]),
            }),
            abonos = Array.Empty<object>(),
        });
        var abono = c["abono"] is JsonObject a ? Abonar(p, s, a) : null;
        var resultado = Nodo(new { separado = VistaSeparado(s), abono });
        Documentos(MSeparados)[uuid] = Nuevo(p.Dispositivo, s, resultado);
        return resultado;
    }

    [Ruta("POST", "muebleria/separados/{uuid}/abonos")]
    object AbonarSeparado(Peticion p)
    {
        var c = CuerpoMueb(p);
        if (Txt(c["uuid"]) is { } u && Documentos(MAbonos).TryGetValue(u, out var ya)) return ya.Resultado;
        var s = SeparadoMueb(p.Ruta["uuid"]);
        var abono = Abonar(p, s, c);
        var resultado = Nodo(new { separado = VistaSeparado(s), abono });
        Documentos(MAbonos)[Txt(c["uuid"])!].Resultado = resultado;
        return resultado;
    }

    /// <summary>Anota un abono al separado (no más de lo que falta); en efectivo, el ingreso queda en el turno.</summary>
    JsonObject Abonar(Peticion p, JsonObject s, JsonObject a)
    {
        var uuid = Txt(a["uuid"]) ?? throw new ErrorKErp(422, "DATOS_INVALIDOS", "Falta el uuid del abono.");
        if (Txt(s["estado"]) != "ACTIVO") throw new ErrorKErp(409, "SEPARADO_CERRADO", $"El separado {Txt(s["numero"])} ya no recibe abonos.");
        var turno = Txt(a["turno_uuid"]);
        Turno(p.Dispositivo, turno);
        var forma = FormaMueb(a["forma_pago_id"]);
        var monto = R2Mueb(Dec(a["monto"]));
        var falta = Dec(VistaSeparado(s)["falta"]);
        if (monto <= 0 || monto > falta)
            throw new ErrorKErp(422, "ABONO_INVALIDO", $"El abono debe ser mayor que cero y no pasar de lo que falta (RD$ {Monto(falta)}).");
        var numero = Numero(MAbonos, "AB");
        var movimiento = EfectivoMueb(p, forma, turno, Txt(a["movimiento_uuid"]), "INGRESO", monto,
            $"Abono separado {Txt(s["numero"])} · {Txt(Registro("clientes", Lng(s["cliente_id"]))?["nombre"])}", LngN(a["user_id"]) ?? LngN(s["user_id"]));
        var abono = Nodo(new
        {
            uuid, numero, fecha = Ahora(), monto, referencia = Txt(a["referencia"]), movimiento,
            forma_pago = new { id = Lng(forma["id"]), codigo = Txt(forma["codigo"]), descripcion = Txt(forma["descripcion"]) },
        });
        ((JsonArray)s["abonos"]!).Add(abono.DeepClone());
        Documentos(MAbonos)[uuid] = Nuevo(p.Dispositivo, a.DeepClone().AsObject());
        return abono;
    }

    /// <summary>Cancela un separado abierto; lo que se devuelve (no más de lo abonado) sale del turno en efectivo y lo demás queda retenido.</summary>
    [Ruta("POST", "muebleria/separados/{uuid}/cancelar")]
    object CancelarSeparado(Peticion p)
    {
        var c = CuerpoMueb(p);
        var s = SeparadoMueb(p.Ruta["uuid"]);
        if (Txt(s["estado"]) != "ACTIVO") throw new ErrorKErp(409, "SEPARADO_CERRADO", $"El separado {Txt(s["numero"])} ya está {Txt(s["estado"])!.ToLowerInvariant()}.");
        var motivo = Txt(c["motivo"])?.Trim() ?? "";
        if (motivo.Length < 3) throw new ErrorKErp(422, "DATOS_INVALIDOS", "Falta el motivo de la cancelación.");
        var devolver = R2Mueb(Dec(c["devolver"]));
        var abonado = Dec(VistaSeparado(s)["abonado"]);
        if (devolver < 0 || devolver > abonado)
            throw new ErrorKErp(422, "DEVOLUCION_INVALIDA", $"No se puede devolver más de lo abonado (RD$ {Monto(abonado)}).");
        if (devolver > 0)
        {
            var turno = Txt(c["turno_uuid"]);
            Turno(p.Dispositivo, turno);
            s["movimiento"] = EfectivoMueb(p, Lista("formas_pago").First(f => Txt(f["codigo"]) == "01"), turno, Txt(c["movimiento_uuid"])
                ?? throw new ErrorKErp(422, "DATOS_INVALIDOS", "Falta el uuid del movimiento de la devolución."), "EGRESO", devolver,
                $"Devolución separado {Txt(s["numero"])} · {Txt(Registro("clientes", Lng(s["cliente_id"]))?["nombre"])}", LngN(c["user_id"]));
        }
        s["estado"] = "CANCELADO";
        s["devuelto"] = devolver;
        s["motivo"] = motivo;
        s["cancelado_en"] = Ahora().ToString("o", CultureInfo.InvariantCulture);
        s["cancelado_por"] = LngN(c["user_id"]);
        return new { separado = VistaSeparado(s) };
    }

    /// <summary>Agenda la entrega de un separado ya saldado (una sola; repetir la misma la devuelve).</summary>
    [Ruta("POST", "muebleria/separados/{uuid}/entrega")]
    object EntregarSeparado(Peticion p)
    {
        var c = CuerpoMueb(p);
        var s = SeparadoMueb(p.Ruta["uuid"]);
        var vista = VistaSeparado(s);
        if (Txt(s["entrega_uuid"]) is { } ya)
            return Txt(c["uuid"]) == ya ? VistaEntrega(Documentos(MEntregas)[ya].Datos)
                : throw new ErrorKErp(409, "ENTREGA_YA_AGENDADA", $"El separado {Txt(s["numero"])} ya tiene su entrega.");
        if (Txt(s["estado"]) != "ACTIVO" || Dec(vista["falta"]) > 0)
            throw new ErrorKErp(409, "SEPARADO_NO_SALDADO", $"El separado {Txt(s["numero"])} se entrega cuando esté saldado (falta RD$ {Monto(Dec(vista["falta"]))}).");
        if (string.CompareOrdinal(Txt(c["fecha"]) ?? "", Hoy()) < 0) throw new ErrorKErp(422, "DATOS_INVALIDOS", "El día de la entrega ya pasó.");
        var e = NuevaEntrega(p.Dispositivo, c, Lng(s["cliente_id"]), Lineas(s),
            null, new JsonObject { ["uuid"] = Txt(s["uuid"]), ["numero"] = Txt(s["numero"]) }, null);
        s["entrega_uuid"] = Txt(e["uuid"]);
        return VistaEntrega(e);
    }

    JsonObject SeparadoMueb(string uuid) => Documentos(MSeparados).TryGetValue(uuid, out var s) ? s.Datos
        : throw new ErrorKErp(404, "SEPARADO_NO_ENCONTRADO", "Ese separado no existe en K-ERP.");

    /// <summary>El separado como lo lee la caja: abonado (menos lo devuelto), lo que falta y si venció.</summary>
    JsonObject VistaSeparado(JsonObject s)
    {
        var v = s.DeepClone().AsObject();
        var abonado = (s["abonos"] as JsonArray ?? []).Sum(a => Dec(a?["monto"]));
        var activo = Txt(s["estado"]) == "ACTIVO";
        var falta = activo ? Math.Max(0, Dec(s["total"]) - abonado) : 0m;
        v["cliente"] = Txt(Registro("clientes", Lng(s["cliente_id"]))?["nombre"]);
        v["abonado"] = abonado;
        v["falta"] = falta;
        v["vencido"] = activo && falta > 0 && string.CompareOrdinal(Txt(s["vence"]), Hoy()) < 0;
        if (activo && falta == 0) v["estado"] = "COMPLETO";
        return v;
    }

    // ---- MEntregas (conduces): de una venta a plazos o de un separado.

    JsonObject NuevaEntrega(Dispositivo d, JsonObject e, long cliente, IEnumerable<JsonObject> lineas, JsonObject? factura, JsonObject? separado, string? venta)
    {
        var direccion = Txt(e["direccion"])?.Trim() ?? "";
        if (direccion.Length < 5 || !DateTime.TryParseExact(Txt(e["fecha"]), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new ErrorKErp(422, "DATOS_INVALIDOS", "La entrega necesita la dirección y el día.");
        var almacen = LngN(e["almacen_id"]) ?? AlmacenDe(d);
        if (!Lista("almacenes").Any(a => Lng(a["id"]) == almacen)) throw new ErrorKErp(422, "ALMACEN_DESCONOCIDO", $"El almacén {almacen} no existe.");
        var uuid = Txt(e["uuid"]) ?? Guid.NewGuid().ToString();
        var numero = Documentos(MEntregas).TryGetValue(uuid, out var ya) ? Txt(ya.Datos["numero"]) : Numero(MEntregas, "CON");
        var entrega = Nodo(new
        {
            uuid, numero, estado = "PENDIENTE", fecha = Txt(e["fecha"]), tanda = Txt(e["tanda"]) ?? "CUALQUIERA", armado = Bool(e["armado"]),
            direccion, sector = Txt(e["sector"]), referencia = Txt(e["referencia"]), recibe = Txt(e["recibe"]), telefono = Txt(e["telefono"]),
            nota = Txt(e["nota"]), cliente_id = cliente, almacen_id = almacen, vendido_en = AlmacenDe(d), factura, separado, venta_uuid = venta,
            lineas = lineas.Select(l => new { producto_id = LngN(l["producto_id"]), descripcion = Txt(l["descripcion"]), cantidad = Dec(l["cantidad"]) }),
            user_id = LngN(e["user_id"]), creada_en = Ahora(), historial = Array.Empty<object>(),
        });
        Documentos(MEntregas)[uuid] = Nuevo(d, entrega);
        return entrega;
    }

    /// <summary>Las entregas agendadas (las de ventas ya recibidas), por almacén, estado (ACTIVAS = pendientes y en camino) y días.</summary>
    [Ruta("GET", "muebleria/entregas")]
    object ListarEntregas(Peticion p)
    {
        var almacen = p.Query["almacen_id"];
        var estado = p.Query["estado"];
        var (desde, hasta) = (p.Query["desde"] ?? "", p.Query["hasta"] ?? "9999-12-31");
        var entregas = Documentos(MEntregas).Values.Select(x => x.Datos)
            .Where(e => Txt(e["venta_uuid"]) is not { } v || Documentos("ventas").ContainsKey(v))
            .Where(e => almacen is null || Txt(e["almacen_id"]) == almacen)
            .Where(e => estado is null || (estado == "ACTIVAS" ? Txt(e["estado"]) is "PENDIENTE" or "EN_CAMINO" : Txt(e["estado"]) == estado))
            .Where(e => string.CompareOrdinal(Txt(e["fecha"]), desde) >= 0 && string.CompareOrdinal(Txt(e["fecha"]), hasta) <= 0)
            .OrderBy(e => Txt(e["fecha"])).ThenBy(e => Txt(e["numero"])).Select(VistaEntrega).ToList();
        return new { entregas };
    }

    /// <summary>
    /// Cambia el estado de una entrega: una entregada no cambia más, la que no se entregó dice por qué, y una
    /// fecha la reprograma. Al entregar un separado la mercancía sale de su almacén.
    /// </summary>
    [Ruta("POST", "muebleria/entregas/{uuid}/estado")]
    object EstadoEntrega(Peticion p)
    {
        var c = CuerpoMueb(p);
        var e = Documentos(MEntregas).TryGetValue(p.Ruta["uuid"], out var doc) ? doc.Datos
            : throw new ErrorKErp(404, "ENTREGA_NO_ENCONTRADA", "Esa entrega no existe en K-ERP.");
        var estado = Txt(c["estado"]);
        if (estado is not ("PENDIENTE" or "EN_CAMINO" or "ENTREGADA" or "NO_ENTREGADA"))
            throw new ErrorKErp(422, "DATOS_INVALIDOS", "Estado de entrega inválido.");
        if (Txt(e["estado"]) == "ENTREGADA") throw new ErrorKErp(409, "ENTREGA_CERRADA", $"La entrega {Txt(e["numero"])} ya se entregó.");
        if (estado == "NO_ENTREGADA" && string.IsNullOrWhiteSpace(Txt(c["motivo"])))
            throw new ErrorKErp(422, "DATOS_INVALIDOS", "Indique por qué no se entregó.");
        if (Txt(c["fecha"]) is { } fecha)
        {
            if (string.CompareOrdinal(fecha, Hoy()) < 0) throw new ErrorKErp(422, "DATOS_INVALIDOS", "El día de la entrega ya pasó.");
            e["fecha"] = fecha;
        }
        if (Txt(c["chofer"]) is { } chofer) e["chofer"] = chofer;
        e["estado"] = estado;
        ((JsonArray)e["historial"]!).Add(Nodo(new { estado, motivo = Txt(c["motivo"]), user_id = LngN(c["user_id"]), en = Ahora() }));
        if (estado == "ENTREGADA" && e["separado"] is JsonObject sep)
        {
            foreach (var l in Lineas(e))
                if (LngN(l["producto_id"]) is { } id) MoverExistencia(Lng(e["almacen_id"]), id, -Dec(l["cantidad"]));
            SeparadoMueb(Txt(sep["uuid"])!)["estado"] = "ENTREGADO";
        }
        return VistaEntrega(e);
    }

    /// <summary>La entrega como la imprime el conduce: el cliente, de qué almacén sale y en qué tienda se vendió.</summary>
    JsonObject VistaEntrega(JsonObject e)
    {
        var v = e.DeepClone().AsObject();
        var cliente = Registro("clientes", Lng(e["cliente_id"]));
        v["cliente"] = Nodo(new { id = Lng(e["cliente_id"]), nombre = Txt(cliente?["nombre"]), telefono = Txt(cliente?["telefono"]), direccion = Txt(cliente?["direccion"]) });
        v["sale_de"] = AlmacenMueb(Lng(e["almacen_id"]));
        v["vendio"] = Txt(TiendaMueb(Lng(e["vendido_en"]))?["nombre"]) ?? Txt(AlmacenMueb(Lng(e["vendido_en"]))["nombre"]);
        return v;
    }

    // ---- MTraslados entre tiendas: salen del almacén de la caja que envía y entran al de la que recibe.

    [Ruta("GET", "muebleria/traslados")]
    object ListarTraslados(Peticion p)
    {
        var almacen = AlmacenDe(p.Dispositivo);
        return new
        {
            traslados = TodosLosTraslados().Where(t => Lng(t["origen_id"]) == almacen || Lng(t["destino_id"]) == almacen)
                .OrderByDescending(t => Txt(t["enviado_en"])).Select(VistaTraslado).ToList(),
        };
    }

    [Ruta("POST", "muebleria/traslados")]
    object EnviarTraslado(Peticion p)
    {
        var c = CuerpoMueb(p);
        var uuid = Txt(c["uuid"]) ?? throw new ErrorKErp(422, "DATOS_INVALIDOS", "Falta el uuid del traslado.");
        if (TodosLosTraslados().FirstOrDefault(t => Txt(t["uuid"]) == uuid) is { } ya) return VistaTraslado(ya);
        AutorizadoMueb(c["autorizado_por"], "inv_salida");
        var origen = AlmacenDe(p.Dispositivo);
        var destino = Lng(c["almacen_destino_id"]);
        if (destino == origen || !Lista("almacenes").Any(a => Lng(a["id"]) == destino))
            throw new ErrorKErp(422, "ALMACEN_DESCONOCIDO", "Elija otra tienda como destino.");
        var lineas = (c["lineas"] as JsonArray ?? []).OfType<JsonObject>()
            .GroupBy(l => Lng(l["prod"])).Select(g => (Id: g.Key, Cantidad: g.Sum(l => Dec(l["cant"])))).ToList();
        if (lineas.Count == 0 || lineas.Any(l => l.Cantidad <= 0)) throw new ErrorKErp(422, "DATOS_INVALIDOS", "El traslado no lleva productos.");
        foreach (var (id, cantidad) in lineas)
        {
            var prod = Registro("productos", id) ?? throw new ErrorKErp(422, "PRODUCTO_NO_ENCONTRADO", $"El producto {id} no existe.");
            if (Bool(prod["controla_stock"]) && ExistenciaMueb(origen, id) < cantidad)
                throw new ErrorKErp(422, "SIN_EXISTENCIA", $"No hay {cantidad.ToString("0.##", CultureInfo.InvariantCulture)} de {Txt(prod["descripcion"])} en {Txt(AlmacenMueb(origen)["nombre"])} (hay {ExistenciaMueb(origen, id).ToString("0.##", CultureInfo.InvariantCulture)}).");
        }
        foreach (var (id, cantidad) in lineas) MoverExistencia(origen, id, -cantidad);
        var t = Nodo(new
        {
            uuid, numero = Numero(MTraslados, "TR"), estado = "EN_TRANSITO", origen_id = origen, destino_id = destino, enviado_en = Ahora(),
            nota = Txt(c["nota"]), user_id = LngN(c["user_id"]), autorizado_por = LngN(c["autorizado_por"]),
            lineas = lineas.Select(l => new { producto_id = l.Id, descripcion = Txt(Registro("productos", l.Id)!["descripcion"]), cantidad = l.Cantidad }),
        });
        Documentos(MTraslados)[uuid] = Nuevo(p.Dispositivo, t);
        return VistaTraslado(t);
    }

    /// <summary>Lo recibe la tienda destino: cada línea con lo que llegó (sin líneas, llegó todo), que entra a su almacén.</summary>
    [Ruta("POST", "muebleria/traslados/{uuid}/recibir")]
    object RecibirTraslado(Peticion p)
    {
        var c = CuerpoMueb(p);
        var t = TodosLosTraslados().FirstOrDefault(x => Txt(x["uuid"]) == p.Ruta["uuid"])
            ?? throw new ErrorKErp(404, "TRASLADO_NO_ENCONTRADO", "Ese traslado no existe en K-ERP.");
        if (Txt(t["estado"]) != "EN_TRANSITO") throw new ErrorKErp(409, "TRASLADO_RECIBIDO", $"El traslado {Txt(t["numero"])} ya se recibió.");
        var destino = Lng(t["destino_id"]);
        if (AlmacenDe(p.Dispositivo) != destino)
            throw new ErrorKErp(409, "TRASLADO_DE_OTRA_TIENDA", $"El traslado {Txt(t["numero"])} va para {Txt(AlmacenMueb(destino)["nombre"])}.");
        AutorizadoMueb(c["autorizado_por"], "inv_entrada");
        var llegadas = (c["lineas"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        var lineas = Lineas(t).ToList();
        if (llegadas.FirstOrDefault(l => !lineas.Any(x => Lng(x["producto_id"]) == Lng(l["prod"]))) is { } ajena)
            throw new ErrorKErp(422, "DATOS_INVALIDOS", $"El producto {Lng(ajena["prod"])} no viene en este traslado.");
        foreach (var l in lineas)
        {
            var id = Lng(l["producto_id"]);
            var de = llegadas.Where(x => Lng(x["prod"]) == id).ToList();
            var recibida = llegadas.Count == 0 ? Dec(l["cantidad"]) : de.Sum(x => Dec(x["cant"]));
            if (recibida < 0 || recibida > Dec(l["cantidad"]))
                throw new ErrorKErp(422, "DATOS_INVALIDOS", $"De {Txt(l["descripcion"])} se enviaron {Dec(l["cantidad"]).ToString("0.##", CultureInfo.InvariantCulture)}.");
            l["recibida"] = recibida;
            var serie = de.Select(x => Txt(x["num"])).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            var falto = Dec(l["cantidad"]) - recibida;
            l["nota"] = string.Join(" · ", new[] { serie is null ? null : "Serie " + serie,
                falto > 0 ? "Faltó " + falto.ToString("0.##", CultureInfo.InvariantCulture) : null }.Where(x => x is not null));
            if (Txt(l["nota"]) == "") l.Remove("nota");
        }
        foreach (var l in lineas) MoverExistencia(destino, Lng(l["producto_id"]), Dec(l["recibida"]));
        t["estado"] = "RECIBIDO";
        t["recibido_en"] = Ahora().ToString("o", CultureInfo.InvariantCulture);
        t["nota_recibo"] = Txt(c["nota"]);
        t["recibido_por"] = LngN(c["user_id"]);
        return VistaTraslado(t);
    }

    /// <summary>Los traslados recibidos de las cajas y los que la oficina ya despachó (datos), que se guardan al verse la primera vez.</summary>
    IEnumerable<JsonObject> TodosLosTraslados()
    {
        foreach (var x in Lista("traslados"))
            if (!Documentos(MTraslados).ContainsKey(Txt(x["uuid"])!))
            {
                var t = x.DeepClone().AsObject();
                t["estado"] = "EN_TRANSITO";
                foreach (var l in Lineas(t)) l["descripcion"] ??= Txt(Registro("productos", Lng(l["producto_id"]))?["descripcion"]);
                Documentos(MTraslados)[Txt(x["uuid"])!] = new Documento { Recibido = Ahora(), Datos = t, Resultado = new JsonObject() };
            }
        return Documentos(MTraslados).Values.Select(x => x.Datos).ToList();
    }

    JsonObject VistaTraslado(JsonObject t)
    {
        var v = t.DeepClone().AsObject();
        v["origen"] = AlmacenMueb(Lng(t["origen_id"]));
        v["destino"] = AlmacenMueb(Lng(t["destino_id"]));
        return v;
    }

    /// <summary>Quien autoriza debe ser supervisor o tener el permiso de inventario de la operación.</summary>
    void AutorizadoMueb(JsonNode? id, string permiso)
    {
        var u = Lista("usuarios").FirstOrDefault(x => Lng(x["id"]) == Lng(id));
        if (u is null || !Bool(u["supervisor"]) && !(u["permisos"] as JsonArray ?? []).Any(x => Txt(x) == permiso))
            throw new ErrorKErp(403, "SIN_AUTORIZACION", "El traslado necesita la autorización de un supervisor.");
    }

    // ---- MExistencias por almacén: la del almacén de la primera caja es el "stock" del catálogo (la ven las
    // cajas); la de los demás se guarda aquí, sembrada de "existencias" en los datos.

    long AlmacenCatalogo => Lng(Lista("cajas").First()["almacen"]?["id"]);

    long AlmacenDe(Dispositivo d) => Lng(Caja(d.CajaId)["almacen"]?["id"]);

    decimal ExistenciaMueb(long almacen, long producto) => almacen == AlmacenCatalogo
        ? InvExistencia(producto)
        : Dec(ExistenciasDe(almacen)[producto.ToString(CultureInfo.InvariantCulture)]);

    void MoverExistencia(long almacen, long producto, decimal cantidad)
    {
        if (Registro("productos", producto) is not { } prod || !Bool(prod["controla_stock"]) || cantidad == 0) return;
        var nueva = ExistenciaMueb(almacen, producto) + cantidad;
        if (almacen == AlmacenCatalogo) Publicar("stock", producto, new JsonObject { ["producto_id"] = producto, ["cantidad"] = nueva });
        else ExistenciasDe(almacen)[producto.ToString(CultureInfo.InvariantCulture)] = nueva;
    }

    JsonObject ExistenciasDe(long almacen)
    {
        var clave = almacen.ToString(CultureInfo.InvariantCulture);
        if (!Documentos(MExistencias).TryGetValue(clave, out var doc))
        {
            var semilla = new JsonObject();
            foreach (var x in Lista("existencias").Where(x => Lng(x["almacen_id"]) == almacen))
                semilla[Lng(x["producto_id"]).ToString(CultureInfo.InvariantCulture)] = Dec(x["cantidad"]);
            Documentos(MExistencias)[clave] = doc = new Documento { Recibido = Ahora(), Datos = semilla, Resultado = new JsonObject() };
        }
        return doc.Datos;
    }

    /// <summary>El almacén con la dirección y el teléfono de su tienda, si la mueblería la tiene.</summary>
    JsonObject AlmacenMueb(long id)
    {
        var a = Lista("almacenes").FirstOrDefault(x => Lng(x["id"]) == id);
        var t = TiendaMueb(id);
        return Nodo(new { id, nombre = Txt(a?["nombre"]) ?? Txt(t?["nombre"]), direccion = Txt(t?["direccion"]), telefono = Txt(t?["telefono"]) });
    }

    JsonObject? TiendaMueb(long id) => (_datos["muebleria"]?["tiendas"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(x => Lng(x["id"]) == id);

    // ---- Ayudas.

    long IdCliente(string texto) => long.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && Registro("clientes", id) is not null
        ? id : throw new ErrorKErp(404, "CLIENTE_NO_ENCONTRADO", "El cliente no existe en K-ERP.");

    object ClienteMueb(long id)
    {
        var c = Registro("clientes", id)!;
        return new
        {
            id, nombre = Txt(c["nombre"]), rnc_cedula = Txt(c["rnc_cedula"]), telefono = Txt(c["telefono"]), direccion = Txt(c["direccion"]),
            limite_credito = Dec(c["limite_credito"]),
        };
    }

    static JsonObject CuerpoMueb(Peticion p) => p.Cuerpo as JsonObject ?? throw new ErrorKErp(400, "DATOS_INVALIDOS", "Faltan los datos.");

    /// <summary>Una forma de pago activa con la que se puede abonar (no crédito, nota de crédito ni bono).</summary>
    JsonObject FormaMueb(JsonNode? id)
    {
        var f = Lista("formas_pago").FirstOrDefault(x => Lng(x["id"]) == Lng(id) && Bool(x["is_active"]))
            ?? throw new ErrorKErp(422, "FORMA_PAGO_INVALIDA", "La forma de pago no existe.");
        return Txt(f["codigo"]) is "04" or "06" or "07"
            ? throw new ErrorKErp(422, "FORMA_PAGO_INVALIDA", "No se puede abonar con " + Txt(f["descripcion"]) + ".") : f;
    }

    /// <summary>El efectivo de la mueblería queda como movimiento del turno (la caja lo anota como ya subido).</summary>
    JsonObject? EfectivoMueb(Peticion p, JsonObject forma, string? turno, string? uuid, string tipo, decimal monto, string descripcion, long? usuario)
    {
        if (Txt(forma["codigo"]) != "01" || uuid is null) return null;
        Documentos("movimientos")[uuid] = Nuevo(p.Dispositivo, Nodo(new
        {
            uuid, turno_uuid = turno, tipo, monto, descripcion, user_id = usuario, fecha = Ahora(),
        }), new JsonObject { ["ok"] = true, ["reintentar"] = false });
        return new JsonObject { ["uuid"] = uuid, ["monto"] = monto };
    }

    static decimal R2Mueb(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
