/*
 * Handles the POS script's furniture-store actions by name: customer accounts, layaways and their
 * payments, deliveries and transfers between stores. Most cases start with Requerir and Mueb, read
 * fields from the JSON payload `d`, call the ERP furniture API, log through Registro and print
 * tickets built by TicketsMuebleria. The cases that create layaways, payments, cancellations or
 * outgoing transfers, plus the account lookup, take the API from ApiRequerida and call
 * SubirPendientesAsync before their request. The others go through ApiMuebleriaAsync. Two caches
 * are shared with other code: `_planesCargados` serves plan reprints and `_separadosCargados`
 * supplies a fallback layaway number.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SytaNor.Core.Ventas;

namespace SytaNor.App;

/// <summary>
/// Puente entre el JS del POS y las acciones de Mueblería: cuentas de clientes, separados,
/// entregas y traslados entre tiendas.
/// </summary>
internal sealed partial class ControladorPos
{
    /// <summary>
    /// Picks the branch by the exact action string and returns whatever object that branch builds
    /// for the script. Any action no case matches reaches the ArgumentException at the end.
    /// </summary>
    async Task<object?> MuebleriaAsync(string accion, JsonElement d)
    {
        // Every branch that needs the local sales service reads it from this one reference:
        // configuration for tickets, the open shift, and the quote for layaway totals.
        var ventas = App.Ventas;
        switch (accion)
        {
            case "mCuenta":
            {
                Requerir();
                Mueb();
                // This lookup uses ApiRequerida and uploads pending local work before the read.
                // The balance it returns then reflects movements made at this terminal.
                // mImprimirEstado reads the account without that upload.
                var apiErp = ApiRequerida();
                // A missing `clienteId` throws before any network call. ClienteErp turns the local
                // customer id into the id used in the ERP route.
                var erpId = ClienteErp(CampoEntero(d, "clienteId") ?? throw new ArgumentException("Elija el cliente."));
                await SubirPendientesAsync(apiErp);
                var cuenta = await apiErp.MuebleriaAsync(HttpMethod.Get, "clientes/" + erpId + "/cuenta");
                GuardarCuenta(cuenta);
                return cuenta;
            }

            case "mExistencias":
                Requerir();
                Mueb();
                // Only numeric entries are kept, duplicates are removed in first-seen order, and
                // at most 200 ids are sent. For example [5, "x", 5, 7] becomes
                // "existencias?productos=5,7". A `productos` value that is not an array gives an
                // empty list.
                var ids = (CampoObjeto(d, "productos").ValueKind == JsonValueKind.Array)
                    ? CampoObjeto(d, "productos").EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt64())
                        .Distinct().Take(200).ToList()
                    : [];
                // With no valid ids the request is skipped and the script gets an empty
                // `productos` object.
                if (ids.Count == 0) return new { productos = new { } };
                return await ApiMuebleriaAsync(HttpMethod.Get, "existencias?productos=" + string.Join(',', ids));

            case "mGuardarCredito":
            {
                Requerir();
                Mueb();
                var cid = CampoEntero(d, "clienteId") ?? throw new ArgumentException("Elija el cliente.");
                var erpId = ClienteErp(cid);
                // The `credito` object from the payload becomes the PUT body for the ERP
                // customer's credit route.
                var credito = Objeto(d, "credito");
                return await ApiMuebleriaAsync(HttpMethod.Put, "clientes/" + erpId + "/credito", credito);
            }

            case "mImprimirEstado":
            {
                var cajero = Requerir();
                var mue = Mueb();
                var cid = CampoEntero(d, "clienteId") ?? throw new ArgumentException("Elija el cliente.");
                var erpId = ClienteErp(cid);
                // The account is fetched fresh for the statement and passed to GuardarCuenta, just
                // like in mCuenta. The ticket uses the store of the current warehouse and the
                // cashier's name.
                var cuenta = await ApiMuebleriaAsync(HttpMethod.Get, "clientes/" + erpId + "/cuenta");
                GuardarCuenta(cuenta);
                return await ImprimirMuebleriaAsync(TicketsMuebleria.EstadoCuenta(
                    cuenta, ventas.Config(), mue.Tienda(mue.AlmacenId), cajero.Nombre, AnchoMuebleria()));
            }

            case "mImprimirPlan":
            {
                var cajero = Requerir();
                var mue = Mueb();
                // A missing `planUuid` looks up the key "". A miss returns a default JsonElement,
                // whose ValueKind is Undefined. The check below turns that into a request to
                // search the customer's account again, which reloads the plans.
                var plan = _planesCargados.GetValueOrDefault(CampoTexto(d, "planUuid") ?? "");
                if (plan.ValueKind != JsonValueKind.Object) throw new ArgumentException("Busque la cuenta del cliente de nuevo.");
                var impreso = TicketsMuebleria.PlanDeErp(plan, CampoTexto(d, "cliente"), mue);
                var cfg = ventas.Config();
                var ancho = AnchoMuebleria();
                // The same plan prints twice, differing only in the caption: a customer copy and a
                // store copy.
                return await ImprimirMuebleriaAsync(TicketsMuebleria.Plan(impreso, cfg, mue.Tienda(mue.AlmacenId), cajero.Nombre, "COPIA DEL CLIENTE", ancho),
                    TicketsMuebleria.Plan(impreso, cfg, mue.Tienda(mue.AlmacenId), cajero.Nombre, "COPIA DE LA TIENDA", ancho));
            }

            case "mVender": return await VenderMuebleriaAsync(d);

            case "mSeparar":
            {
                var cajero = Requerir();
                var mue = Mueb();
                // A layaway needs an open shift even when no down payment is taken.
                var turno = ventas.TurnoAbierto()
                    ?? throw new InvalidOperationException("Abra un turno para separar.");
                var apiSep = ApiRequerida();
                // The whole payload is read as a SolicitudPantalla. The checks below reject a
                // malformed uuid, a missing customer, no lines, offer prices and any discount, all
                // before contacting the server.
                var s = JsonSerializer.Deserialize<SolicitudPantalla>(d.GetRawText(), Json)!;
                if (!Guid.TryParse(s.Uuid, out var uuidSep)) throw new ArgumentException("Falta el identificador del separado.");
                if (s.ClienteId is not { } cidSep) throw new ArgumentException("Un separado necesita el cliente.");
                if (s.Lineas.Count == 0) throw new ArgumentException("No hay productos que separar.");
                if (s.Lineas.Any(l => l.EnOferta)) throw new ArgumentException("El separado se hace con los precios de lista.");
                if (s.DescuentoGlobalPct > 0 || s.Lineas.Any(l => l.DescuentoPct > 0))
                    throw new ArgumentException("El separado se hace sin descuentos. Quite el descuento o véndalo al contado.");
                var erpIdSep = ClienteErp(cidSep);
                // Totals come from the local quote with a global discount of 0, so line tax and
                // totals sent to the ERP are computed here rather than taken from the script.
                var (totalesSep, _) = ventas.Cotizar(Lineas(s), 0, cidSep, s.Tipo);
                // The down payment is rounded by R2. Zero or less means no down payment, so no
                // payment form is resolved and the `abono` block is sent as null.
                var abono = CalculoVenta.R2(CampoDecimal(d, "abono"));
                FormaPagoCaja? formaAbono = null;
                if (abono > 0)
                {
                    formaAbono = FormaAbono(CampoEntero(d, "formaPagoId"));
                    // The down payment may equal the total but not exceed it. With a total of
                    // 15000.00, an abono of 15000.01 is rejected.
                    if (abono > totalesSep.Total) throw new ArgumentException("El abono no puede pasar del total.");
                }
                var vendedorSep = Vendedor(CampoEntero(d, "vendedorId"));
                // The movement uuid is generated locally and travels inside the abono block.
                // `uuidSep` only validates the format; the raw `s.Uuid` string is what gets sent.
                var uuidMovimientoSep = Guid.NewGuid().ToString();
                // The due date is sent only when it is exactly 10 characters long, the length of a
                // yyyy-MM-dd date; otherwise null.
                var venceSep = CampoTexto(d, "vence");
                await SubirPendientesAsync(apiSep);
                var creadoSep = await apiSep.MuebleriaAsync(HttpMethod.Post, "separados", new
                {
                    uuid = s.Uuid,
                    cliente_id = erpIdSep,
                    total = totalesSep.Total,
                    user_id = cajero.Id,
                    vendedor_id = vendedorSep,
                    vence = venceSep.Length == 10 ? venceSep : null,
                    nota = NullSiVacio(CampoTexto(d, "nota")),
                    lineas = totalesSep.Lineas.Select(l => new
                    {
                        producto_id = l.Origen.ProductoId, nombre = l.Origen.Descripcion,
                        cantidad = l.Origen.Cantidad, precio_unitario = l.Origen.Precio, itbis = l.Impuesto, total = l.Total,
                    }),
                    abono = abono > 0 ? new
                    {
                        uuid = Uuid(d, "abonoUuid"), monto = abono,
                        forma_pago_id = formaAbono!.Id, referencia = NullSiVacio(CampoTexto(d, "referencia")),
                        turno_uuid = turno!.Uuid, movimiento_uuid = uuidMovimientoSep,
                    } : null,
                });
                // The layaway number is read from the nested `separado` object of the reply and
                // used only for the log line.
                var nSep = CampoTextoONulo(CampoObjeto(creadoSep, "separado"), "numero");
                Registro.Info("Mueblería", $"Separado {nSep} RD$ {totalesSep.Total:N2}, abono {abono:N2} por {cajero.Nombre}");
                // TrasAbonoAsync finishes both new layaways and payments. Here it can receive a
                // null payment form when there was no down payment.
                return await TrasAbonoAsync(creadoSep, formaAbono, cajero, mue);
            }

            case "mAbonar":
            {
                var cajero = Requerir();
                var mue = Mueb();
                // Taking a payment needs an open shift. The amount is rounded by R2 and must be
                // positive. The form of payment is resolved before anything is uploaded.
                var turno = ventas.TurnoAbierto()
                    ?? throw new InvalidOperationException("Abra un turno para cobrar.");
                var apiAb = ApiRequerida();
                // `uuid` names the layaway in the route, while `abonoUuid` identifies this payment
                // in the body. A fresh movement uuid is made inline for each request.
                var idSep = Uuid(d, "uuid");
                var monto = CalculoVenta.R2(CampoDecimal(d, "monto"));
                if (monto <= 0) throw new ArgumentException("Indique cuánto abona.");
                var forma = FormaAbono(CampoEntero(d, "formaPagoId"));
                await SubirPendientesAsync(apiAb);
                var cobrado = await apiAb.MuebleriaAsync(HttpMethod.Post, $"separados/{idSep}/abonos", new
                {
                    uuid = Uuid(d, "abonoUuid"), monto, forma_pago_id = forma.Id,
                    referencia = NullSiVacio(CampoTexto(d, "referencia")), turno_uuid = turno!.Uuid,
                    movimiento_uuid = Guid.NewGuid().ToString(), user_id = cajero.Id,
                });
                Registro.Info("Mueblería", $"Abono {monto:N2} al separado {CampoTextoONulo(CampoObjeto(cobrado, "separado"), "numero")} por {cajero.Nombre}");
                return await TrasAbonoAsync(cobrado, forma, cajero, mue);
            }

            case "mCancelarSeparado":
            {
                var cajero = Requerir();
                var mue = Mueb();
                var apiCan = ApiRequerida();
                var idSep = Uuid(d, "uuid");
                // The refund amount decides the rest of this branch. Only a positive refund needs
                // an open shift, a movement uuid, a local cash exit and the cash drawer.
                var devolver = CalculoVenta.R2(CampoDecimal(d, "devolver"));
                var motivo = CampoTexto(d, "motivo") ?? "";
                // The reason must have at least 3 characters; a missing reason counts as empty and
                // is rejected.
                if (motivo.Length < 3) throw new ArgumentException("Escriba el motivo de la cancelación.");
                var turnoDevolucion = devolver > 0
                    ? ventas.TurnoAbierto()
                        ?? throw new InvalidOperationException("Abra un turno para devolver efectivo.")
                    : null;
                // The cached layaway is only a fallback for the ticket number when the server's
                // reply has none. A missing entry leaves it as default, so CampoTextoONulo gives null and the
                // number falls back to an empty string.
                if (!_separadosCargados.TryGetValue(idSep, out var sepActual)) sepActual = default;
                // Supervisor authorization for AccionDevolucion is obtained before anything is
                // uploaded or posted. The same id and name are logged afterwards with
                // RegistrarAutorizacion.
                var (idSupervisor, nombreSupervisor) = Autorizacion(
                    AccionDevolucion, d, "Cancelar un separado requiere la autorización de un supervisor.");
                // The uuid is created before the call so that the server's movement and the local
                // cash exit recorded by EfectivoYaSubido share one identifier.
                var uuidMovimiento = Guid.NewGuid().ToString();
                await SubirPendientesAsync(apiCan);
                var cancelado = await apiCan.MuebleriaAsync(HttpMethod.Post, $"separados/{idSep}/cancelar", new
                {
                    devolver, motivo, turno_uuid = turnoDevolucion?.Uuid,
                    movimiento_uuid = devolver > 0 ? uuidMovimiento : null, user_id = cajero.Id,
                });
                var separado = CampoObjeto(cancelado, "separado");
                // The number comes from the server reply first, then from the cached layaway, and
                // else becomes an empty string.
                var numSep = CampoTextoONulo(separado, "numero") ?? CampoTextoONulo(sepActual, "numero") ?? "";
                // A positive refund is recorded locally as an EGRESO for the amount, labelled with
                // the layaway number and the customer from the reply.
                if (devolver > 0)
                    EfectivoYaSubido(uuidMovimiento, "EGRESO", devolver,
                        $"Devolución separado {numSep} · {CampoTextoONulo(separado, "cliente")}", cajero.Id);
                RegistrarAutorizacion(AccionDevolucion, cajero, idSupervisor, nombreSupervisor, numSep,
                    $"Separado cancelado · devuelto RD$ {devolver:N2} · {motivo}");
                // The cancelled layaway is dropped from the cache after the server confirms and
                // the authorization is logged.
                _separadosCargados.Remove(idSep);
                var ticketCan = TicketsMuebleria.Cancelacion(separado, devolver, motivo, nombreSupervisor,
                    ventas.Config(), mue.Tienda(mue.AlmacenId), cajero.Nombre, AnchoMuebleria());
                var impresionCan = await ImprimirMuebleriaAsync(ticketCan);
                // The drawer opens without awaiting, and only for a refund with the drawer
                // enabled. The printed result is returned without waiting for it.
                if (devolver > 0 && GavetaActiva()) _ = AbrirGavetaEnSilencioAsync();
                return new { r = cancelado, impresion = impresionCan };
            }

            case "mEntregaSeparado":
            {
                var cajero = Requerir();
                Mueb();
                var idSep = Uuid(d, "uuid");
                // EntregaValida checks the `entrega` object and returns a body that accepts new
                // keys. The cashier's id is added to it before posting.
                var solicitud = EntregaValida(CampoObjeto(d, "entrega"));
                solicitud["user_id"] = cajero.Id;
                return await ApiMuebleriaAsync(HttpMethod.Post, $"separados/{idSep}/entrega", solicitud);
            }

            case "mCobrarCuota":
                return await CobrarCuotaAsync(d);

            case "mEntregas":
            {
                Requerir();
                var mue = Mueb();
                var partes = new List<string>();
                // The query filters by the current warehouse unless `todas` is true or no
                // warehouse is set. `estado` is added only from a fixed list, and each date only
                // when it parses as yyyy-MM-dd. With warehouse 3 and estado PENDIENTE the route is
                // "entregas?almacen_id=3&estado=PENDIENTE".
                if (!CampoBool(d, "todas") && mue.AlmacenId is { } alm) partes.Add("almacen_id=" + alm);
                var estado = CampoTexto(d, "estado");
                if (estado is "ACTIVAS" or "PENDIENTE" or "EN_CAMINO" or "ENTREGADA" or "NO_ENTREGADA")
                    partes.Add("estado=" + estado);
                foreach (var k in new[] { "desde", "hasta" })
                    if (DateOnly.TryParseExact(CampoTexto(d, k), "yyyy-MM-dd", out _))
                        partes.Add(k + "=" + CampoTexto(d, k));
                return await ApiMuebleriaAsync(HttpMethod.Get, "entregas" + (partes.Count > 0 ? "?" + string.Join('&', partes) : ""));
            }

            case "mEstadoEntrega":
            {
                var cajero = Requerir();
                Mueb();
                var idEnt = Uuid(d, "uuid");
                var estado = CampoTexto(d, "estado") ?? "";
                // ACTIVAS is valid only as a list filter. A status change must name one of the
                // four concrete states, or it throws.
                if (estado is not ("PENDIENTE" or "EN_CAMINO" or "ENTREGADA" or "NO_ENTREGADA"))
                    throw new ArgumentException("Estado inválido.");
                // The date is sent only when it is exactly 10 characters; otherwise the server
                // gets null.
                var fecha = CampoTexto(d, "fecha");
                var ent = await ApiMuebleriaAsync(HttpMethod.Post, $"entregas/{idEnt}/estado", new
                {
                    estado,
                    chofer = NullSiVacio(CampoTexto(d, "chofer")),
                    motivo = NullSiVacio(CampoTexto(d, "motivo")),
                    fecha = fecha?.Length == 10 ? fecha : null,
                    user_id = cajero.Id,
                });
                Registro.Info("Mueblería", $"Entrega {CampoTextoONulo(ent, "numero")} → {estado} ({cajero.Nombre})");
                return ent;
            }

            case "mImprimirConduce":
            {
                var cajero = Requerir();
                Mueb();
                // The delivery note prints from the object the script sends, not from a server
                // lookup. It prints a customer copy and a signed store copy.
                var ent = CampoObjeto(d, "entrega");
                if (ent.ValueKind != JsonValueKind.Object) throw new ArgumentException("No hay entrega que imprimir.");
                var cfg = ventas.Config();
                var ancho = AnchoMuebleria();
                return await ImprimirMuebleriaAsync(TicketsMuebleria.Conduce(ent, cfg, cajero.Nombre, "COPIA DEL CLIENTE", ancho),
                    TicketsMuebleria.Conduce(ent, cfg, cajero.Nombre, "COPIA DE LA TIENDA · FIRMADA", ancho));
            }

            case "mTraslados":
                Requerir();
                Mueb();
                return await ApiMuebleriaAsync(HttpMethod.Get, "traslados");

            case "mEnviarTraslado":
            {
                var cajero = Requerir();
                Mueb();
                var apiEnvio = ApiRequerida();
                // The outgoing transfer needs a supervisor holding the "inv_salida" permission.
                // The returned id is sent as `autorizado_por`.
                var (idSalida, nombreSalida) = PermisoInventario(d, "inv_salida",
                    "Enviar mercancía a otra tienda requiere un supervisor.");
                // A line whose product id or quantity is missing or not a JSON number becomes 0
                // and is dropped. For example {producto_id: 9, cantidad: "2"} is discarded. An
                // empty result throws.
                var lineas = (CampoObjeto(d, "lineas").ValueKind == JsonValueKind.Array)
                    ? CampoObjeto(d, "lineas").EnumerateArray()
                        .Select(l => new
                        {
                            prod = l.TryGetProperty("producto_id", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt64() : 0L,
                            cant = l.TryGetProperty("cantidad", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetDecimal(out var cc) ? cc : 0m,
                        })
                        .Where(x => x.prod > 0 && x.cant > 0).ToList()
                    : [];
                if (lineas.Count == 0) throw new ArgumentException("Agregue los productos que va a enviar.");
                await SubirPendientesAsync(apiEnvio);
                // A missing `destinoId` is sent as 0, so the destination is checked by the server.
                var envio = await apiEnvio.MuebleriaAsync(HttpMethod.Post, "traslados", new
                {
                    uuid = Uuid(d, "uuid"),
                    almacen_destino_id = CampoEntero(d, "destinoId") ?? 0,
                    lineas,
                    nota = NullSiVacio(CampoTexto(d, "nota")),
                    user_id = cajero.Id,
                    autorizado_por = idSalida,
                });
                Registro.Info("Mueblería", $"Traslado {CampoTextoONulo(envio, "numero")} enviado por {cajero.Nombre}");
                // Stock changed, so the catalog is refreshed in the background before the tickets
                // print.
                ActualizarCatalogoEnSilencio();
                var cfgE = ventas.Config();
                var anchoE = AnchoMuebleria();
                // Both tickets use the not-received layout (false). One travels with the goods and
                // one stays at the store.
                var ticketE = TicketsMuebleria.Traslado(envio, cfgE, cajero.Nombre, false, "VA CON LA MERCANCIA", anchoE);
                var copiaE = TicketsMuebleria.Traslado(envio, cfgE, cajero.Nombre, false, "COPIA DE LA TIENDA", anchoE);
                var impresionE = await ImprimirMuebleriaAsync(ticketE, copiaE);
                return new { traslado = envio, impresion = impresionE };
            }

            case "mRecibirTraslado":
            {
                var cajero = Requerir();
                Mueb();
                // Only the supervisor id is kept. The name returned with it is not used here.
                var idEntrada = PermisoInventario(d, "inv_entrada",
                    "Recibir mercancía de otra tienda requiere un supervisor.").Id;
                var idTras = Uuid(d, "uuid");
                // Unlike sending, lines are not filtered. Missing or non-numeric values are sent
                // as 0, and `num_serie` as null when it is not a string.
                var lineas = (CampoObjeto(d, "lineas").ValueKind == JsonValueKind.Array)
                    ? CampoObjeto(d, "lineas").EnumerateArray()
                        .Select(l => new
                        {
                            prod = l.TryGetProperty("producto_id", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt64() : 0L,
                            cant = l.TryGetProperty("cantidad", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetDecimal(out var cc) ? cc : 0m,
                            num = l.TryGetProperty("num_serie", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null,
                        })
                        .ToList()
                    : [];
                // Receiving posts through ApiMuebleriaAsync, without the pending upload that
                // sending does first.
                var recibido = await ApiMuebleriaAsync(HttpMethod.Post, $"traslados/{idTras}/recibir", new
                {
                    lineas,
                    nota = NullSiVacio(CampoTexto(d, "nota")),
                    user_id = cajero.Id,
                    autorizado_por = idEntrada,
                });
                Registro.Info("Mueblería", $"Traslado {CampoTextoONulo(recibido, "numero")} recibido por {cajero.Nombre}");
                ActualizarCatalogoEnSilencio();
                var cfgR = ventas.Config();
                var anchoR = AnchoMuebleria();
                // The receipt prints one copy with the received layout (true) and no caption.
                var tickRecibido = TicketsMuebleria.Traslado(recibido, cfgR, cajero.Nombre, true, null, anchoR);
                var impresionR = await ImprimirMuebleriaAsync(tickRecibido);
                return new { traslado = recibido, impresion = impresionR };
            }

            case "mImprimirTraslado":
            {
                var cajero = Requerir();
                Mueb();
                var tras = CampoObjeto(d, "traslado");
                if (tras.ValueKind != JsonValueKind.Object) throw new ArgumentException("No hay traslado que imprimir.");
                // A reprint uses the received layout only when the transfer's `estado` is exactly
                // "RECIBIDO", and adds the caption "COPIA".
                return await ImprimirMuebleriaAsync(TicketsMuebleria.Traslado(tras, ventas.Config(), cajero.Nombre,
                    CampoTextoONulo(tras, "estado") == "RECIBIDO", "COPIA", AnchoMuebleria()));
            }

            // The cash register actions share this dispatcher and skip the Requerir and Mueb
            // checks.
            case "cajas": return InfoCajas();
            case "cambiarCaja": return CambiarCaja(d);
        }
        throw new ArgumentException("Acción desconocida: " + accion);
    }
}
