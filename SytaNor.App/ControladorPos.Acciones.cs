/*
 * Routes each named action from the screen's JavaScript to the sales service, the local database,
 * the remote inventory and collections API, or the printers, and returns an object that becomes
 * the reply to the script. Arguments are read from one JsonElement through three local readers
 * that fall back to "", 0 or null instead of throwing, so a missing field turns into an empty
 * value that later checks reject with a readable message. Most cases first call Requerir for the
 * cashier, and many also need a screen through EnPantalla or a supervisor through Autorizacion or
 * PermisoInventario. Fields such as _cajero, _autorizaciones, _pantallas, _descuentos, _precios
 * and the cached quotes and invoices carry state from one call to the next. Because of that, some
 * actions only work after another one: confirmarCierre before cerrarTurno, buscarFacturaDevolucion
 * before devolver, cotizacionesErp before cargarCotizacionErp, and autorizar to get the token that
 * a supervisor check then reads.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SytaNor.Core.Api;
using SytaNor.Core.Clientes;
using SytaNor.Core.Sincronizacion;
using SytaNor.Core.Ventas;
using SytaNor.Datos;
using SytaNor.Impresion;

namespace SytaNor.App;

/// <summary>El controlador de la pantalla y todo lo que pasa del lado de acá del JavaScript.</summary>
internal sealed partial class ControladorPos
{
    /// <summary>Atiende una acción de la pantalla con sus datos y devuelve lo que se le manda al JavaScript.</summary>
    internal async Task<object?> EjecutarAsync(string accion, JsonElement d)
    {
        // Returns "" when d is not an object, when the key is absent or when the value is not a
        // JSON string. A number sent as 5 is therefore read as "", never as "5", and callers never
        // get null.
        string Texto(string clave) =>
            d.ValueKind == JsonValueKind.Object && d.TryGetProperty(clave, out var valor) && valor.ValueKind == JsonValueKind.String
                ? valor.GetString() ?? ""
                : "";
        // Only a real JSON number counts. A quoted "12.50" or a missing key gives 0m, so an amount
        // the screen leaves out becomes zero rather than raising an error here.
        decimal Cifra(string clave) =>
            d.ValueKind == JsonValueKind.Object && d.TryGetProperty(clave, out var valor) && valor.ValueKind == JsonValueKind.Number
                ? valor.GetDecimal()
                : 0m;
        // Gives null for a missing key, for a fraction such as 3.5 and for anything outside the
        // long range, because TryGetInt64 fails in those cases. Callers choose what null means,
        // either with ?? and an exception or with ?? 0.
        long? Entero(string clave) =>
            d.ValueKind == JsonValueKind.Object && d.TryGetProperty(clave, out var valor) && valor.ValueKind == JsonValueKind.Number && valor.TryGetInt64(out var n)
                ? n
                : null;

        // Runs the same action again inside ConFormato when the request names a print format. The
        // nested call skips this branch only because _formatoForzado is non-null by then; without
        // that check it would wrap itself again.
        if (_formatoForzado == null && Texto("formato") is "ticket" or "matricial")
            return await ConFormato(Texto("formato"), () => EjecutarAsync(accion, d));

        var vs = App.Ventas;
        switch (accion)
        {
            // Builds the whole first state of the screen. TryConfig may give null before any
            // configuration exists, and then every list is empty and every flag is false, so the
            // screen can still load and show the login.
            case "sesion":
            {
                // Runs before _cajero is read into the reply, so any change it makes to the
                // current cashier is already part of what the screen gets.
                TomarCajeroDeOtraCaja();
                var boot = TryConfig();
                var turno = vs.TurnoAbierto();
                // cierreSolicitado is computed from the same boot and turno read above, so the
                // flag matches the turno that goes back in the same reply.
                return new
                {
                    usuarios = boot != null
                        ? boot.Usuarios.Select(u => (object)new { u.Id, u.Name, u.Supervisor }).ToArray()
                        : Array.Empty<object>(),
                    cajero = _cajero,
                    tema = TemaActual(),
                    descuentoMax = boot?.Caja.DescuentoMaxCajero,
                    cuadreEnOficina = boot != null && boot.Caja.CuadreEnOficina,
                    desgloseEfectivo = boot != null && boot.Caja.DesgloseEfectivo,
                    crearAlEscanear = boot != null && boot.Caja.CrearAlEscanear,
                    cierreSolicitado = CierreSolicitado(boot, turno),
                    turno,
                    formasPago = boot == null ? Array.Empty<FormaPagoCaja>() : vs.FormasPago().ToArray(),
                    tarjetas = boot?.Caja.DetalleTarjetas == true
                        ? (boot.Tarjetas ?? new List<TarjetaDto>()).Where(t => t.Activa).ToArray()
                        : Array.Empty<TarjetaDto>(),
                    presentaciones = boot != null && boot.Presentaciones.GetValueOrDefault(),
                    precios = boot != null && boot.Precios?.Varios == true
                        ? new { nombres = new[] { 1, 2, 3 }.ToDictionary(n => n.ToString(), n => boot.Precios!.Nombre(n)) }
                        : null,
                    elegirPrecio = boot != null && vs.EligePrecioPorLinea(),
                    modoColmado = vs.ModoColmado(),
                    itbisVarias = vs.ItbisVentasVarias(),
                    modoMuebleria = ModoMuebleria(),
                    bloquearSinExistencia = vs.BloquearSinExistencia(),
                    muebleria = boot?.Muebleria,
                    cajas = InfoCajas(),
                    impresoras = new
                    {
                        ticket = !string.IsNullOrWhiteSpace(App.Base.LeerConfig("impresora_ticket")),
                        matricial = !string.IsNullOrWhiteSpace(App.Base.LeerConfig("impresora_matricial")),
                    },
                    formatoImpresion = Matricial() ? "matricial" : "ticket",
                    empresa = boot?.Empresa?.NombreComercial ?? boot?.Empresa?.RazonSocial,
                    caja = boot?.Caja.Nombre,
                    pendientesFirma = App.Base.PendientesDeFirma().Select(Resumen),
                };
            }
            // Picks the user by id from the current configuration. A missing or non-integer
            // usuarioId gives null, and comparing a long Id with null is false for every user, so
            // the "Seleccione su usuario" error follows.
            case "login":
            {
                var usuario = vs.Config().Usuarios.FirstOrDefault(u => u.Id == Entero("usuarioId"))
                    ?? throw new ArgumentException("Seleccione su usuario.");
                // A wrong PIN is logged and the reply is held back 800 ms before it fails, so each
                // wrong try takes close to a second.
                if (!PinValido(usuario, Texto("pin")))
                {
                    Registro.Info("PIN", "PIN incorrecto para " + usuario.Name);
                    await Task.Delay(800);
                    throw new ArgumentException("PIN incorrecto.");
                }
                // An empty or absent permission list is passed to Cajero as null, not as an empty
                // set. Any non-empty list is passed as a HashSet.
                var permisos = usuario.Permisos;
                _cajero = new Cajero(usuario.Id, usuario.Name, usuario.Supervisor,
                    permisos != null && permisos.Count > 0 ? permisos.ToHashSet() : null);
                // A new login drops every supervisor grant, open screen, inventory permission,
                // discount approval and close confirmation, so nothing granted during an earlier
                // session carries over to this cashier.
                _autorizaciones.Clear();
                _pantallas.Clear();
                _permisosInventario.Clear();
                _descuentos.Clear();
                _cierreConfirmado = null;
                return _cajero;
            }
            // Logging out clears the same per-session state as login and leaves no cashier, so the
            // later actions that call Requerir have no cashier to return.
            case "logout":
                _cajero = null;
                _autorizaciones.Clear();
                _permisosInventario.Clear();
                _descuentos.Clear();
                _pantallas.Clear();
                _cierreConfirmado = null;
                return true;
            // Opens a protected screen in three steps. A cashier whose own permissions allow the
            // screen passes with their own name. A supervisor grant that has not yet expired is
            // extended. Otherwise a new supervisor authorization is asked for.
            case "entrarPantalla":
            {
                var cajero = Requerir();
                var pantalla = Texto("pantalla");
                // Pantallas maps each known screen key to the display name used in the prompt and
                // the log. Unknown keys are rejected before any permission check.
                if (!Pantallas.TryGetValue(pantalla, out var nombre))
                    throw new ArgumentException("Pantalla desconocida.");
                if (cajero.PuedePantalla(pantalla))
                    return new { supervisor = cajero.Nombre };
                // This is a sliding window: each entry within the limit moves the expiry to now
                // plus DuracionPantalla, so a screen used often stays open.
                if (_pantallas.TryGetValue(pantalla, out var abierta) && abierta.Hasta > DateTimeOffset.Now)
                {
                    // The dictionary holds value tuples, so changing the copy from TryGetValue
                    // changes nothing until it is written back under the same key.
                    var renovada = abierta;
                    renovada.Hasta = DateTimeOffset.Now + DuracionPantalla;
                    _pantallas[pantalla] = renovada;
                    return new { supervisor = abierta.Nombre };
                }
                // The supervisor comes from the authorization data in d for AccionPantalla. The
                // message is the one shown when no valid authorization is present.
                var (supId, supNombre) = Autorizacion(AccionPantalla, d, nombre + " requiere el PIN de un supervisor.");
                _pantallas[pantalla] = (supId, supNombre, DateTimeOffset.Now + DuracionPantalla);
                if (pantalla == "inventario")
                    _permisosInventario[TodoElInventario] = (supId, supNombre, cajero.Id, DateTimeOffset.Now + DuracionPermisoInventario);
                Registro.Info("Supervisor", $"{supNombre} autorizó a {cajero.Nombre}: {nombre}");
                return new { supervisor = supNombre };
            }
            // Checks the PIN of the cashier who is logged in, not a supervisor's, and stamps
            // _cierreConfirmado. cerrarTurno accepts that stamp for two hours.
            case "confirmarCierre":
            {
                var cajero = Requerir();
                // The user is looked up again in the current configuration, because it may have
                // been removed after login. Then the PIN cannot be checked and closing is refused.
                var usuario = vs.Config().Usuarios.FirstOrDefault(u => u.Id == cajero.Id)
                    ?? throw new InvalidOperationException("Su usuario ya no está en esta caja.");
                if (!PinValido(usuario, Texto("pin")))
                {
                    Registro.Info("PIN", "PIN incorrecto al cerrar la caja (" + cajero.Nombre + ")");
                    await Task.Delay(800);
                    throw new ArgumentException("PIN incorrecto.");
                }
                _cierreConfirmado = DateTimeOffset.Now;
                Registro.Info("Cierre", cajero.Nombre + " comenzó el cierre de caja");
                return true;
            }
            // The part of inventory must be one of PermisosInventario. The switch only picks the
            // prompt text, and any accepted part other than the three named ones falls to the text
            // about creating or editing products.
            case "invEntrarParte":
            {
                Requerir();
                EnPantalla("inventario");
                var permiso = Texto("permiso");
                if (!PermisosInventario.Contains(permiso))
                    throw new ArgumentException("Parte del inventario desconocida.");
                var mensaje = permiso switch
                {
                    "inv_entrada" => "Hacer entradas de inventario requiere un supervisor.",
                    "inv_salida" => "Hacer salidas de inventario requiere un supervisor.",
                    "inv_conteo" => "Hacer conteos físicos requiere un supervisor.",
                    _ => "Crear o editar productos requiere un supervisor.",
                };
                // PermisoInventario returns the supervisor for that part, and the screen receives
                // only the name.
                return new { supervisor = PermisoInventario(d, permiso, mensaje).Nombre };
            }
            // Passes straight through to the inventory API after the cashier and inventory-screen
            // checks and returns the API response as it comes.
            case "invCatalogos":
                Requerir();
                EnPantalla("inventario");
                return await ApiRequerida().InventarioAsync(HttpMethod.Get, "catalogos", null);
            case "invBuscar":
                Requerir();
                EnPantalla("inventario");
                // The search text is trimmed and URL-escaped, so "café y té" is sent as
                // q=caf%C3%A9%20y%20t%C3%A9.
                return await ApiRequerida().InventarioAsync(HttpMethod.Get, "productos?q=" + Uri.EscapeDataString(Texto("texto").Trim()), null);
            case "invFicha":
            {
                Requerir();
                EnPantalla("inventario");
                // Entero gives null for a missing or non-integer id, which is turned into an error
                // before any request is made.
                var id = Entero("id") ?? throw new ArgumentException("Falta el producto.");
                return await ApiRequerida().InventarioAsync(HttpMethod.Get, "productos/" + id, null);
            }
            // A present integer id means edit, and an absent one means create. The same test
            // chooses the supervisor prompt, the HTTP method and whether stock and printing apply.
            case "invGuardarProducto":
            {
                var cajero = Requerir();
                var api = ApiRequerida();
                var supId = PermisoInventario(d, "inv_productos",
                    Entero("id") == null ? "Crear un producto requiere un supervisor." : "Editar un producto requiere un supervisor.").Id;
                // Objeto takes the producto object out of d. The cashier and supervisor ids are
                // written into it, so the request always carries who did it and who approved it.
                var producto = Objeto(d, "producto");
                producto["user_id"] = cajero.Id;
                producto["autorizado_por"] = supId;
                var id = Entero("id");
                // Only a new product must carry a valid GUID uuid. An edit is identified by its
                // numeric id instead.
                if (id == null && !Guid.TryParse(TextoNodo(producto, "uuid"), out _))
                    throw new ArgumentException("Datos del producto inválidos.");
                // Editing sends a PUT to productos/{id}, and creating sends a POST to productos.
                var r = id is { } productoId
                    ? await api.InventarioAsync(HttpMethod.Put, "productos/" + productoId, producto)
                    : await api.InventarioAsync(HttpMethod.Post, "productos", producto);
                Registro.Info("Inventario", $"Producto {(id == null ? "creado" : "editado")}: {TextoNodo(producto, "codigo")} {TextoNodo(producto, "descripcion")} por {cajero.Nombre}");
                // The conditional sits below ??, so an edit passes null, while a new product
                // passes existencia_inicial, or 0 when it is absent, as its starting stock.
                ProductoAlCatalogo(r, id.HasValue ? (decimal?)null : NumeroNodo(producto, "existencia_inicial") ?? 0m);
                ActualizarCatalogoEnSilencio();
                // An adjustment ticket prints only when the product is new, the response carries
                // an ajuste object and imprimir is literally true. In every other case impresion
                // comes back as null.
                if (id == null && r.TryGetProperty("ajuste", out var ajuste) && ajuste.ValueKind == JsonValueKind.Object
                    && d.TryGetProperty("imprimir", out var imprimir) && imprimir.ValueKind == JsonValueKind.True)
                    return new { r, impresion = await ImprimirAjusteAsync(ajuste, cajero.Nombre, false) };
                return new { r, impresion = (object?)null };
            }
            // Units and categories share one path. The action name picks the prompt and the
            // endpoint, and the body is the request itself.
            case "invCrearUnidad":
            case "invCrearCategoria":
            {
                var cajero = Requerir();
                var api = ApiRequerida();
                var categoria = accion == "invCrearCategoria";
                var supId = PermisoInventario(d, "inv_productos",
                    categoria ? "Crear una categoría requiere un supervisor." : "Crear una unidad requiere un supervisor.").Id;
                // The raw request is copied into a JsonObject and both authorization keys are
                // removed, so they are not forwarded in the body sent to the API. The cashier and
                // supervisor ids are then added.
                var datos = JsonNode.Parse(d.GetRawText())!.AsObject();
                datos.Remove("autorizacion");
                datos.Remove("autorizaciones");
                datos["user_id"] = cajero.Id;
                datos["autorizado_por"] = supId;
                return await api.InventarioAsync(HttpMethod.Post, categoria ? "categorias" : "unidades", datos);
            }
            // The adjustment type chooses which inventory permission is needed through
            // PermisoAjuste. The switch only chooses the prompt text.
            case "invAjustar":
            {
                var cajero = Requerir();
                var api = ApiRequerida();
                var ajuste = Objeto(d, "ajuste");
                var permiso = PermisoAjuste(TextoNodo(ajuste, "tipo"));
                var mensaje = permiso switch
                {
                    "inv_entrada" => "Hacer una entrada de inventario requiere un supervisor.",
                    "inv_salida" => "Hacer una salida de inventario requiere un supervisor.",
                    "inv_conteo" => "Aplicar un conteo físico requiere un supervisor.",
                    _ => "Modificar el inventario requiere un supervisor.",
                };
                var (supId, supNombre) = PermisoInventario(d, permiso, mensaje);
                // The uuid is checked after the supervisor step, so a malformed adjustment fails
                // even after a supervisor has approved it.
                if (!Guid.TryParse(TextoNodo(ajuste, "uuid"), out _))
                    throw new ArgumentException("Datos del ajuste inválidos.");
                ajuste["user_id"] = cajero.Id;
                ajuste["autorizado_por"] = supId;
                // Locally pending records are uploaded first, and only then is the adjustment
                // posted.
                await SubirPendientesAsync(api);
                var r = await api.InventarioAsync(HttpMethod.Post, "ajustes", ajuste);
                Registro.Info("Inventario", $"Ajuste {TextoNodo(ajuste, "tipo")} ({TextoNodo(ajuste, "motivo")}) por {cajero.Nombre}, autorizó {supNombre}");
                ActualizarCatalogoEnSilencio();
                var imprimir = d.TryGetProperty("imprimir", out var imp) && imp.ValueKind == JsonValueKind.True;
                // This prints from the server response r, while the product path prints the ajuste
                // object nested in its response.
                return new { r, impresion = imprimir ? await ImprimirAjusteAsync(r, cajero.Nombre, false) : null };
            }
            // Reprints an adjustment from the object the screen sends back. It passes true as the
            // last argument, where the first prints from product and adjustment saves pass false.
            case "invImprimirAjuste":
            {
                var cajero = Requerir();
                if (!d.TryGetProperty("ajuste", out var ajuste) || ajuste.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("No hay ajuste que imprimir.");
                return await ImprimirAjusteAsync(ajuste, cajero.Nombre, true);
            }
            // Pending collections are queried by the client's remote id. A client created offline
            // has none yet, so the cashier is asked to synchronize first.
            case "cobrosPendientes":
            {
                Requerir();
                var api = ApiRequerida();
                var clienteId = Entero("clienteId") ?? throw new ArgumentException("Seleccione un cliente.");
                var erpId = App.Base.IdEnErp(clienteId)
                    ?? throw new InvalidOperationException("Ese cliente se creó sin conexión y todavía no ha subido a K-ERP. Sincronice e intente de nuevo.");
                // Local pending records are uploaded before the query, so the result reflects what
                // this register has already done.
                await SubirPendientesAsync(api);
                return await api.CobrosPendientesAsync(erpId);
            }
            // Applies a payment against a client's open invoices. It needs an open turno, at least
            // one positive payment amount, two valid GUIDs and a configured form of payment other
            // than credit.
            case "cobrar":
            {
                var cajero = Requerir();
                var turno = vs.TurnoAbierto() ?? throw new InvalidOperationException("Abra un turno para cobrar.");
                var api = ApiRequerida();
                var s = JsonSerializer.Deserialize<SolicitudCobro>(d.GetRawText(), Json)!;
                if (s.Abonos == null || s.Abonos.Count <= 0)
                    throw new ArgumentException("Indique cuánto abona a cada factura.");
                if (s.Abonos.Any(a => a.Monto <= 0) || !Guid.TryParse(s.Uuid, out _) || !Guid.TryParse(s.MovimientoUuid, out _))
                    throw new ArgumentException("Datos del cobro inválidos.");
                // FormaPagoId must match one of the configured forms of payment. Forms that are
                // not set up on this register are rejected.
                var forma = vs.FormasPago().FirstOrDefault(f => f.Id == s.FormaPagoId)
                    ?? throw new ArgumentException("Elija la forma de pago.");
                if (forma.Codigo == DistribucionPagos.Credito)
                    throw new ArgumentException("No se puede cobrar a crédito.");
                await SubirPendientesAsync(api);
                // A blank referencia is sent as null, and any other is trimmed. Each abono becomes
                // an application with its encf, invoice id and amount.
                var cobro = await api.CobrarAsync(new
                {
                    uuid = s.Uuid,
                    turno_uuid = turno.Uuid,
                    user_id = cajero.Id,
                    forma_pago_id = forma.Id,
                    referencia = string.IsNullOrWhiteSpace(s.Referencia) ? null : s.Referencia.Trim(),
                    movimiento_uuid = s.MovimientoUuid,
                    aplicaciones = s.Abonos.Select(a => new { encf = a.Encf, factura_id = a.FacturaId, monto = a.Monto }),
                });
                Registro.Info("Cobro", $"{cobro.Recibo} {cobro.Cliente?.Nombre} RD$ {cobro.Total:N2} ({forma.Descripcion}) por {cajero.Nombre}");
                // Only a cash payment with a positive total is recorded locally as an INGRESO cash
                // movement. It uses the movement uuid from the server when one comes back, and
                // otherwise the uuid the screen generated.
                if (forma.Codigo == DistribucionPagos.Efectivo && cobro.Total > 0)
                {
                    var movimiento = new MovimientoCaja(cobro.Movimiento?.Uuid ?? s.MovimientoUuid, turno.Uuid, "INGRESO", cobro.Total,
                        "Cobro CxC " + cobro.Recibo + (cobro.Cliente == null ? "" : " · " + cobro.Cliente.Nombre), cajero.Id, DateTimeOffset.Now);
                    App.Base.RegistrarMovimientoYaSubido(movimiento);
                }
                // The receipt prints before the drawer opens. The drawer call is not awaited, so
                // the reply does not wait for it.
                var impresion = await ImprimirReporteAsync(Tickets.Recibo(cobro, vs.Config(), cajero.Nombre, forma.Descripcion, false));
                if (forma.Codigo == DistribucionPagos.Efectivo && cobro.Total > 0 && GavetaActiva())
                    AbrirGavetaEnSilencioAsync();
                return new { cobro, impresion };
            }
            // Reprints a receipt from the cobro object the screen keeps, passing true as the last
            // argument where the first print passed false. The form of payment text is "" when the
            // object has none.
            case "imprimirRecibo":
            {
                var cajero = Requerir();
                var cobro = (d.TryGetProperty("cobro", out var datos) ? JsonSerializer.Deserialize<ResultadoCobro>(datos, Json) : null)
                    ?? throw new ArgumentException("No hay recibo para imprimir.");
                return await ImprimirReporteAsync(Tickets.Recibo(cobro, vs.Config(), cajero.Nombre, cobro.FormaPago?.Descripcion ?? "", true));
            }
            // Totals are worked out again here with Cotizar from the lines the screen sends, so
            // the figures stored with the quote are this register's own figures.
            case "guardarCotizacion":
            {
                var cajero = Requerir();
                if (!d.TryGetProperty("solicitud", out var solicitud) || !d.TryGetProperty("pantalla", out var pantalla))
                    throw new ArgumentException("Nada que cotizar.");
                var s = JsonSerializer.Deserialize<SolicitudPantalla>(solicitud.GetRawText(), Json)!;
                if (s.Lineas.Count == 0)
                    throw new ArgumentException("El carrito está vacío.");
                var totales = vs.Cotizar(Lineas(s), s.DescuentoGlobalPct, s.ClienteId, s.Tipo).Totales;
                var lineas = totales.Lineas.Select(l => LineaSubida.De(l)).ToList();
                // Validity is limited to 1 to 365 days, 15 by default. For example 0 becomes 1 and
                // 1000 becomes 365, and the expiry is today's date at midnight plus that many
                // days.
                var dias = (int)Math.Clamp(Entero("validoDias") ?? 15L, 1L, 365L);
                // The client name falls back to "CONSUMIDOR FINAL" when no client is chosen or
                // when the id is not found in the local database.
                var cliente = s.ClienteId is { } clienteId ? App.Base.Cliente(clienteId) : null;
                var nota = Texto("nota").Trim();
                // An empty uuid is passed as null. Otherwise the uuid sent by the screen is handed
                // to GuardarCotizacion with the other values.
                var uuid = Texto("uuid");
                // The note is trimmed, cut to 500 characters and stored as null when empty. The
                // raw pantalla JSON is stored as well, and cargarCotizacion later parses it back
                // to restore the screen.
                var cotizacion = App.Base.GuardarCotizacion(
                    uuid == "" ? null : uuid,
                    s.ClienteId,
                    cliente?.Nombre ?? "CONSUMIDOR FINAL",
                    DateTimeOffset.Now.Date.AddDays(dias),
                    nota == "" ? null : nota.Length > 500 ? nota.Substring(0, 500) : nota,
                    cajero.Id, cajero.Nombre,
                    totales.Subtotal, totales.Descuento, totales.Itbis, totales.Total,
                    pantalla.GetRawText(),
                    JsonSerializer.Serialize(lineas, BrariVikJson.Opciones));
                // The quote prints only when imprimir is literally true, and then the client's RNC
                // or cédula from the local database goes on the print.
                var impresion = d.TryGetProperty("imprimir", out var imprimir) && imprimir.ValueKind == JsonValueKind.True
                    ? await ImprimirReporteAsync(Tickets.Cotizacion(cotizacion, lineas, vs.Config(), cliente?.RncCedula))
                    : null;
                return new { cotizacion = ResumenCot(cotizacion), impresion };
            }
            // Lists at most 100 local quotes that match the text and state filters, each reduced
            // by ResumenCot.
            case "cotizaciones":
                Requerir();
                return App.Base.Cotizaciones(Texto("texto"), Texto("estado"), 100).Select(ResumenCot);
            // Approval is saved locally first. The upload is then started without waiting for it,
            // so the reply does not depend on the network.
            case "aprobarCotizacion":
            {
                Requerir();
                var cotizacion = App.Base.AprobarCotizacion(Texto("uuid"));
                SubirEnSilencioAsync();
                return ResumenCot(cotizacion);
            }
            case "rechazarCotizacion":
                Requerir();
                return App.Base.RechazarCotizacion(Texto("uuid"));
            case "eliminarCotizacion":
                Requerir();
                return App.Base.EliminarCotizacion(Texto("uuid"));
            // The RNC or cédula comes from the local client record when the quote has a client.
            // The print runs inside ConFormato with the format the request names.
            case "imprimirCotizacion":
            {
                Requerir();
                var cotizacion = App.Base.Cotizacion(Texto("uuid")) ?? throw new ArgumentException("La cotización no existe.");
                var rnc = cotizacion.ClienteId is { } clienteId ? App.Base.Cliente(clienteId)?.RncCedula : null;
                return await ConFormato(Texto("formato"), () => ImprimirReporteAsync(Tickets.Cotizacion(cotizacion,
                    App.Base.LineasCotizacion(cotizacion.Uuid),
                    vs.Config(), rnc)));
            }
            // Rebuilds the saved screen of a quote in BORRADOR or APROBADA state. Each catalog
            // line's price is checked against today's price, and any difference is marked.
            case "cargarCotizacion":
            {
                Requerir();
                var cotizacion = App.Base.Cotizacion(Texto("uuid")) ?? throw new ArgumentException("La cotización no existe.");
                if (cotizacion.Estado is not ("BORRADOR" or "APROBADA"))
                    throw new InvalidOperationException("La cotización está " + cotizacion.Estado.ToLowerInvariant() + ".");
                // A quote with no stored screen loads as an empty object, so only the cotizacion
                // block below is returned.
                var pantalla = JsonNode.Parse(cotizacion.Pantalla ?? "{}")!.AsObject();
                if (pantalla["carrito"] is JsonArray carrito)
                {
                    foreach (var linea in carrito.OfType<JsonObject>())
                    {
                        // Lines without an integer productoId, such as free-text lines, are left
                        // exactly as they were saved.
                        if (linea["productoId"] is not JsonValue valorId || !valorId.TryGetValue<long>(out var productoId))
                            continue;
                        var producto = vs.Producto(productoId);
                        long? presentacionId = linea["presentacionId"] is JsonValue valorPres && valorPres.TryGetValue<long>(out var pres)
                            ? pres
                            : null;
                        decimal precioActual;
                        try
                        {
                            // If the current price for the saved presentation throws
                            // VentaException, the product-level price is used instead and the
                            // presentation, its name and its factor are cleared on the line.
                            precioActual = producto == null ? 0m : vs.PrecioPara(producto, cotizacion.ClienteId, presentacionId);
                        }
                        catch (VentaException)
                        {
                            precioActual = producto == null ? 0m : vs.PrecioPara(producto, cotizacion.ClienteId);
                            linea["presentacionId"] = null;
                            linea["presentacion"] = null;
                            linea["factor"] = null;
                        }
                        // The saved price is rounded with R2. When there is none, the current
                        // price is used, which makes the line count as unchanged.
                        var precio = linea["precio"] is JsonValue valorPrecio && valorPrecio.TryGetValue<decimal>(out var guardado)
                            ? CalculoVenta.R2(guardado)
                            : precioActual;
                        // For example, with a saved price of 95.00 and a current price of 100.00,
                        // precioOriginal becomes 100.00, impuestoPct is copied and (productoId,
                        // 95.00) is added to _preciosCotizacion. Equal prices, or a product no
                        // longer in the catalog, clear precioOriginal.
                        if (producto == null || precio == precioActual)
                        {
                            linea["precioOriginal"] = null;
                        }
                        else
                        {
                            linea["precioOriginal"] = precioActual;
                            linea["impuestoPct"] = producto.ImpuestoPct;
                            _preciosCotizacion.Add((productoId, precio));
                        }
                    }
                }
                // The quote's identity is attached for the screen, with the remote number shown in
                // place of the local one when it exists.
                pantalla["cotizacion"] = new JsonObject
                {
                    ["uuid"] = cotizacion.Uuid,
                    ["numero"] = cotizacion.ErpNumero ?? cotizacion.Numero,
                    ["estado"] = cotizacion.Estado,
                };
                return pantalla;
            }
            // Remote approved quotes are filtered against the last 500 local quotes in FACTURADA
            // state that carry a remote id. What remains is cached by id, so cargarCotizacionErp
            // can load one without another request.
            case "cotizacionesErp":
            {
                Requerir();
                var lista = await ApiRequerida().CotizacionesAprobadasAsync(Texto("texto"));
                var facturadasAqui = App.Base.Cotizaciones(null, "FACTURADA", 500)
                    .Where(q => q.ErpId.HasValue)
                    .Select(q => q.ErpId!.Value)
                    .ToHashSet();
                var cotizaciones = lista.Cotizaciones.Where(q => !facturadasAqui.Contains(q.Id)).ToList();
                foreach (var q in cotizaciones)
                    _cotizacionesErp[q.Id] = q;
                return cotizaciones;
            }
            case "cargarCotizacionErp":
            {
                Requerir();
                // A missing id becomes 0, and an id not cached by the last search also comes back
                // null, so the cashier is asked to search again.
                var cotizacion = _cotizacionesErp.GetValueOrDefault(Entero("id") ?? 0)
                    ?? throw new ArgumentException("Busque la cotización de nuevo.");
                var carrito = new List<object>();
                var libres = 0;
                foreach (var linea in cotizacion.Lineas)
                {
                    // The unit price is the line's Precio minus its Descuento, rounded with R2;
                    // for example 100.00 - 7.50 gives 92.50. Each line's descuentoPct is then sent
                    // as 0.
                    var precio = CalculoVenta.R2(linea.Precio - linea.Descuento);
                    var producto = linea.ProductoId is { } productoId ? vs.Producto(productoId) : null;
                    if (producto != null)
                    {
                        // For a catalog product the quoted price is compared with the current
                        // price for the quote's client. A difference is registered in
                        // _preciosCotizacion and shown through precioOriginal.
                        var actual = vs.PrecioPara(producto, cotizacion.Cliente?.Id);
                        if (precio != actual)
                            _preciosCotizacion.Add((producto.Id, precio));
                        carrito.Add(new
                        {
                            key = $"p{producto.Id}",
                            productoId = producto.Id,
                            codigo = producto.Codigo,
                            descripcion = producto.Descripcion,
                            precio,
                            precioOriginal = precio == actual ? (decimal?)null : actual,
                            cantidad = linea.Cantidad,
                            descuentoPct = 0,
                            impuestoPct = producto.ImpuestoPct,
                        });
                    }
                    else
                    {
                        // For a free line, the tax rate is worked out from the line's tax over its
                        // gross amount and rounded. For example 36 on 200 gives 18%, and 0 or a
                        // negative gross gives 0.
                        var bruto = precio * linea.Cantidad;
                        var pct = bruto <= 0 ? 0 : Math.Round(linea.Impuesto / bruto * 100);
                        // The rate is moved to a valid ITBIS rate: 17 and above become 18, 8 up to
                        // 16 become 16, and anything lower becomes 0. So 10% is sent as 16 and 5%
                        // as 0.
                        pct = pct >= 17 ? 18 : pct >= 8 ? 16 : 0;
                        carrito.Add(new
                        {
                            key = $"l{DateTime.Now.Ticks}{libres++}",
                            productoId = (long?)null,
                            codigo = "LIBRE",
                            descripcion = linea.Descripcion,
                            precio,
                            precioOriginal = (decimal?)null,
                            cantidad = linea.Cantidad,
                            descuentoPct = 0,
                            impuestoPct = pct,
                        });
                    }
                }
                // The local client record is used first. When it is missing, a ClienteLocal is
                // built from the quote's reference, with the remaining fields null.
                var cliente = cotizacion.Cliente is { } referencia
                    ? App.Base.Cliente(referencia.Id) ?? new ClienteLocal(referencia.Id, referencia.Nombre, referencia.RncCedula, null, null, null)
                    : null;
                return new
                {
                    carrito,
                    dglobal = 0,
                    cliente,
                    tipo = (string?)null,
                    cotizacion = new
                    {
                        erpId = cotizacion.Id,
                        erpUuid = cotizacion.Uuid,
                        numero = cotizacion.Numero,
                        total = cotizacion.Total,
                        clienteId = cotizacion.Cliente?.Id,
                        clienteNombre = cotizacion.Cliente?.Nombre,
                    },
                };
            }
            // Needs no logged-in cashier. With no supervisors configured the settings are open,
            // and a supervisor already logged in passes at once.
            case "entrarConfiguracion":
            {
                var supervisores = TryConfig()?.Usuarios.Where(u => u.Supervisor).ToList() ?? new List<UsuarioCajaDto>();
                if (supervisores.Count == 0)
                    return new { libre = true };
                if (_cajero is { Supervisor: true } actual)
                    return new { supervisor = actual.Nombre };
                var pinConfig = Texto("pin");
                // An empty PIN is not a failure: the reply tells the screen to ask for one.
                if (pinConfig.Length == 0)
                    return new { requierePin = true };
                // The supervisor picked on screen is tried first, but the PIN of any supervisor is
                // accepted. With no configuration the list is empty and the settings are open.
                var supervisor = supervisores
                    .OrderBy(u => u.Id == Entero("supervisorId") ? 0 : 1)
                    .FirstOrDefault(u => PinValido(u, pinConfig));
                if (supervisor == null)
                {
                    Registro.Info("Supervisor", "PIN de supervisor incorrecto (configuración de la caja)");
                    await Task.Delay(800);
                    throw new ArgumentException("PIN de supervisor incorrecto.");
                }
                Registro.Info("Configuración", supervisor.Name + " entró a la configuración de la caja");
                return new { supervisor = supervisor.Name };
            }
            // Issues a short-lived token for one of six supervisor actions. The supervisor checks
            // in other actions read such tokens from the data they receive.
            case "autorizar":
            {
                Requerir();
                var pedida = Texto("accion");
                if (pedida != AccionDevolucion && pedida != AccionDescuento && pedida != AccionGaveta
                    && pedida != AccionPrecio && pedida != AccionInventario && pedida != AccionPantalla)
                    throw new ArgumentException("Acción a autorizar desconocida.");
                var pin = Texto("pin");
                // The same ordering as for the settings: the chosen supervisorId is tried first,
                // then every other supervisor until one PIN matches.
                var supervisor = vs.Config().Usuarios
                    .Where(u => u.Supervisor)
                    .OrderBy(u => u.Id == Entero("supervisorId") ? 0 : 1)
                    .ToList()
                    .FirstOrDefault(u => PinValido(u, pin));
                if (supervisor == null)
                {
                    Registro.Info("Supervisor", "PIN de supervisor incorrecto (" + pedida + ")");
                    await Task.Delay(800);
                    throw new ArgumentException("PIN de supervisor incorrecto.");
                }
                // The token is a GUID in "N" form, 32 hex digits without dashes, and it keeps the
                // action it was issued for.
                var token = Guid.NewGuid().ToString("N");
                // Expired tokens are removed on each new grant, so the dictionary keeps only
                // recent entries. Each token lasts two minutes from its issue.
                foreach (var vencida in _autorizaciones.Where(kv => kv.Value.Hasta < DateTimeOffset.Now).Select(kv => kv.Key).ToList())
                    _autorizaciones.Remove(vencida);
                _autorizaciones[token] = (pedida, supervisor.Id, supervisor.Name, DateTimeOffset.Now.AddMinutes(2));
                return new { token, supervisor = supervisor.Name };
            }
            // Needs no cashier, so alerts can be read before anyone logs in.
            case "alertas":
                return App.Caja.Alertas();
            // Opening the drawer without a sale always goes through AccionGaveta. The drawer is
            // opened through the ticket printer setting, or "" if none is set, and only then is
            // the grant recorded with its reason.
            case "abrirGaveta":
            {
                var cajero = Requerir();
                var (supId, supNombre) = Autorizacion(AccionGaveta, d, "Abrir la gaveta sin venta requiere un supervisor.");
                await Gaveta.AbrirAsync(App.Base.LeerConfig("impresora_ticket") ?? "", PinGaveta());
                // A blank motivo is recorded as "Sin venta", and any other is trimmed.
                RegistrarAutorizacion(AccionGaveta, cajero, supId, supNombre, null,
                    string.IsNullOrWhiteSpace(Texto("motivo")) ? "Sin venta" : Texto("motivo").Trim());
                return true;
            }
            case "abrirTurno":
            {
                var cajero = Requerir();
                // A missing or non-numeric fondo opens the turno with 0.
                return vs.AbrirTurno(cajero.Id, cajero.Nombre, Cifra("fondo"));
            }
            case "buscarProductos":
                Requerir();
                // Returns at most 40 matches, using the tax rates from vs.Tasas.
                return App.Base.BuscarProductos(Texto("texto"), 40, vs.Tasas());
            // A scanned code is first looked up as a plain product code. Only when that fails is
            // it read as a scale label in the saved format.
            case "productoPorCodigo":
            {
                Requerir();
                var codigo = Texto("codigo");
                var producto = App.Base.ProductoPorCodigo(codigo, vs.Tasas());
                if (producto != null)
                    return producto;
                var formato = FormatoBalanza();
                var lectura = EtiquetaBalanza.Leer(codigo, formato);
                // A code that is neither a product nor a label in the saved format gives null, not
                // an error, so the screen decides what to do with an unknown code.
                if (lectura == null)
                    return null;
                // A valid label whose product code has no matching product is an error, naming
                // that code.
                var pesado = App.Base.ProductoPorCodigoBalanza(lectura.CodigoProducto, vs.Tasas())
                    ?? throw new ArgumentException("Etiqueta de balanza: no hay producto con el código de balanza " + lectura.CodigoProducto + ".");
                // The scale line is worked out from the product's price and tax rate together with
                // the label's reading, and it is returned next to the product fields.
                var linea = EtiquetaBalanza.Calcular(pesado.Precio, pesado.ImpuestoPct, lectura, formato);
                return new
                {
                    pesado.Id,
                    pesado.Codigo,
                    pesado.Descripcion,
                    pesado.Precio,
                    pesado.ImpuestoPct,
                    pesado.EsPesado,
                    pesado.Stock,
                    pesado.ControlaStock,
                    pesado.ImagenUrl,
                    balanza = new
                    {
                        valor = lectura.Valor,
                        peso = linea.Peso,
                        cantidad = linea.Cantidad,
                        precio = linea.Precio,
                        total = linea.Total,
                        detalle = linea.Detalle,
                    },
                };
            }
            case "configBalanza":
                return FormatoBalanza();
            case "configVenta":
                return ConfigVenta(vs);
            // Each setting is changed only when its key is present, so sending one key leaves the
            // others as they were. For the flags, only JSON true turns a setting on; false or any
            // other kind stores null.
            case "guardarConfigVenta":
            {
                if (d.TryGetProperty("elegirPrecio", out var elegir))
                {
                    var si = elegir.ValueKind == JsonValueKind.True;
                    App.Base.GuardarConfig("elegir_precio_linea", si ? "1" : null);
                    Registro.Info("Configuración", "Elegir el precio en cada línea: " + (si ? "sí" : "no"));
                }
                if (d.TryGetProperty("bloquearSinExistencia", out var bloquear))
                {
                    var si = bloquear.ValueKind == JsonValueKind.True;
                    App.Base.GuardarConfig("bloquear_sin_existencia", si ? "1" : null);
                    Registro.Info("Configuración", "No vender sin existencia: " + (si ? "sí" : "no"));
                }
                if (d.TryGetProperty("modoColmado", out var colmado))
                {
                    var si = colmado.ValueKind == JsonValueKind.True;
                    App.Base.GuardarConfig("modo_colmado", si ? "1" : null);
                    Registro.Info("Configuración", "Modo colmado: " + (si ? "sí" : "no"));
                    // Colmado mode and mueblería mode exclude each other: turning either one on
                    // clears the other.
                    if (si)
                        App.Base.GuardarConfig(ClaveModoMuebleria, null);
                }
                if (d.TryGetProperty("modoMuebleria", out var muebleria))
                {
                    var si = muebleria.ValueKind == JsonValueKind.True;
                    // Mueblería mode cannot be turned on until its configuration exists on this
                    // register. When both modes are sent as true, this block runs last and
                    // mueblería wins.
                    if (si && ConfigMuebleria() == null)
                        throw new InvalidOperationException("Active primero la función Mueblería en K-ERP (Funciones opcionales) y sincronice la caja.");
                    App.Base.GuardarConfig(ClaveModoMuebleria, si ? "1" : null);
                    if (si)
                        App.Base.GuardarConfig("modo_colmado", null);
                    Registro.Info("Configuración", "Modo mueblería: " + (si ? "sí" : "no"));
                }
                if (d.TryGetProperty("impresoMuebleria", out var impreso) && impreso.ValueKind == JsonValueKind.String)
                {
                    // Only the string "matricial" stores the dot-matrix choice. Any other string
                    // clears the setting.
                    var matricial = impreso.GetString() == "matricial";
                    App.Base.GuardarConfig(ClaveImpresoMuebleria, matricial ? "matricial" : null);
                    Registro.Info("Configuración", "Impresos de mueblería: " + (matricial ? "matricial media carta" : "térmica"));
                }
                if (d.TryGetProperty("itbisVarias", out var itbis) && itbis.ValueKind == JsonValueKind.Number)
                {
                    var pct = itbis.GetDecimal();
                    // Only 0, 16 or 18 are accepted. 0 is stored as null and 16 is stored as "16".
                    if (pct != 0 && pct != 16 && pct != 18)
                        throw new ArgumentException("El ITBIS de las ventas varias debe ser 0, 16 o 18.");
                    App.Base.GuardarConfig("itbis_ventas_varias", pct == 0 ? null : pct.ToString("0"));
                    Registro.Info("Configuración", $"ITBIS de las ventas varias: {pct:0}%");
                }
                // The reply is read again through ConfigVenta, so the screen sees the stored
                // values after this update.
                return ConfigVenta(vs);
            }
            case "lineaPorDinero":
            {
                Requerir();
                // A missing productoId becomes 0. A product that is not found in this register is
                // rejected.
                var producto = vs.Producto(Entero("productoId") ?? 0)
                    ?? throw new ArgumentException("El producto no existe en esta caja.");
                // A missing or non-numeric amount is passed as 0. The quantity, price, weight and
                // total for that amount come from VentaPorDinero in the unit "lb".
                var monto = d.TryGetProperty("monto", out var valor) && valor.ValueKind == JsonValueKind.Number ? valor.GetDecimal() : 0m;
                var linea = VentaPorDinero.Calcular(producto, monto, "lb");
                return new { linea.Cantidad, linea.Precio, linea.Peso, linea.Total, detalle = VentaPorDinero.Detalle(linea, monto, "lb") };
            }
            case "guardarConfigBalanza":
            {
                // The whole request is the configuration. A JSON null becomes
                // ConfigBalanza.Apagada, and a validation message from Error is raised as an
                // error.
                var config = JsonSerializer.Deserialize<ConfigBalanza>(d, Json) ?? ConfigBalanza.Apagada;
                var error = config.Error();
                if (error != null)
                    throw new ArgumentException(error);
                // An inactive configuration stores null, which clears the saved label format.
                App.Base.GuardarConfig("etiqueta_balanza", config.Activa ? config.Guardar() : null);
                return true;
            }
            // Tests a label either against a configuration sent with the request or against the
            // saved one, and saves nothing.
            case "probarEtiquetaBalanza":
            {
                var config = d.TryGetProperty("config", out var datos)
                    ? JsonSerializer.Deserialize<ConfigBalanza>(datos, Json) ?? ConfigBalanza.Apagada
                    : FormatoBalanza();
                var error = config.Error();
                if (error != null)
                    throw new ArgumentException(error);
                var lectura = EtiquetaBalanza.Leer(Texto("codigo"), config);
                // A label that does not match is reported with ok false instead of throwing, so
                // the test screen can show the reason.
                if (lectura == null)
                    return new { ok = false, mensaje = "No es una etiqueta con ese formato, o el dígito verificador no cuadra." };
                var producto = App.Base.ProductoPorCodigoBalanza(lectura.CodigoProducto, vs.Tasas());
                // When no product has that scale code, the reply still carries the code and value
                // read, with producto and linea null.
                return new
                {
                    ok = true,
                    codigo = lectura.CodigoProducto,
                    valor = lectura.Valor,
                    producto = producto?.Descripcion,
                    linea = producto == null ? null : EtiquetaBalanza.Calcular(producto.Precio, producto.ImpuestoPct, lectura, config),
                };
            }
            case "buscarClientes":
                Requerir();
                // Returns at most 30 clients matching the text.
                return App.Base.BuscarClientes(Texto("texto"), 30);
            case "cotizar":
            {
                Requerir();
                var s = JsonSerializer.Deserialize<SolicitudPantalla>(d.GetRawText(), Json)!;
                // Cotizar also returns the receipt type it decided on, which may differ from the
                // one requested. It is sent back with the totals.
                var (totales, tipo) = vs.Cotizar(Lineas(s), s.DescuentoGlobalPct, s.ClienteId, s.Tipo);
                return new
                {
                    tipo,
                    totales.Subtotal,
                    totales.Descuento,
                    totales.Itbis,
                    totales.Total,
                    lineas = totales.Lineas.Select(l => new { Descuento = l.DescuentoMonto, Itbis = l.Impuesto, l.Total }),
                };
            }
            // Checks the largest discount in the cart against the cashier's limit before the sale.
            // No limit set, or a discount within it, needs no supervisor.
            case "autorizarDescuento":
            {
                var cajero = Requerir();
                var s = JsonSerializer.Deserialize<SolicitudPantalla>(d.GetRawText(), Json)!;
                var pct = DescuentoMaximo(s);
                var maximo = vs.Config().Caja.DescuentoMaxCajero;
                if (maximo is not { } tope || pct <= tope)
                    return new { pct, supervisor = (string?)null };
                // The approval is kept under the sale's uuid, so a sale without one cannot be
                // approved.
                if (string.IsNullOrEmpty(s.Uuid))
                    throw new ArgumentException("Falta el identificador de la venta.");
                // A previous approval is reused only for the same cashier and a discount no larger
                // than the one approved. With 20% approved, 15% reuses it and 25% asks again.
                if (_descuentos.TryGetValue(s.Uuid, out var previo) && previo.CajeroId == cajero.Id && pct <= previo.Maximo)
                    return new { pct, supervisor = previo.Nombre };
                var (supId, supNombre) = Autorizacion(AccionDescuento, d,
                    $"Un descuento de {pct:0.##}% supera el máximo del cajero ({tope:0.##}%). Requiere un supervisor.");
                // The stored entry keeps the percentage, the supervisor and the cashier, and
                // vender reads it back to avoid asking twice.
                _descuentos[s.Uuid] = (pct, supId, supNombre, cajero.Id);
                return new { pct, supervisor = supNombre };
            }
            case "cambiarPrecio":
            {
                Requerir();
                var productoId = Entero("productoId") ?? throw new ArgumentException("Falta el producto.");
                // The price is rounded to 2 decimals away from zero, so 99.995 becomes 100.00. A
                // missing or non-numeric price becomes -1 and is rejected. 0 is allowed.
                var precio = d.TryGetProperty("precio", out var valor) && valor.ValueKind == JsonValueKind.Number && valor.TryGetDecimal(out var pedido)
                    ? Math.Round(pedido, 2, MidpointRounding.AwayFromZero)
                    : -1m;
                if (precio < 0)
                    throw new ArgumentException("Precio inválido.");
                var producto = vs.Producto(productoId) ?? throw new ArgumentException("El producto no existe en esta caja.");
                var presentacionId = Entero("presentacionId");
                // The reference price is the one for the client and presentation, rounded with R2.
                // A missing clienteId or presentacionId is passed as null.
                var original = CalculoVenta.R2(vs.PrecioPara(producto, Entero("clienteId"), presentacionId));
                // && binds tighter than ||, so no approval is needed when the price equals the
                // reference, or, for a line without presentation, when it equals the product's
                // list Precio.
                if (precio == original || presentacionId == null && precio == producto.Precio)
                    return new { precio, original, supervisor = (string?)null };
                var (supId, supNombre) = Autorizacion(AccionPrecio, d, "Cambiar el precio de " + producto.Descripcion + " requiere un supervisor.");
                // The approval is keyed by product and the exact new price, with the reference
                // price kept. vender removes each entry it records.
                _precios[(productoId, precio)] = (supId, supNombre, original);
                return new { precio, original, supervisor = supNombre };
            }
            case "vender":
            {
                var cajero = Requerir();
                var s = JsonSerializer.Deserialize<SolicitudPantalla>(d.GetRawText(), Json)!;
                // PreciosCambiados runs before the discount check and the sale, and its list is
                // recorded only after the sale succeeds.
                var cambiados = PreciosCambiados(s, d);
                var pct = DescuentoMaximo(s);
                var maximo = vs.Config().Caja.DescuentoMaxCajero;
                (long Id, string Nombre)? descuento = null;
                // The same rule as autorizarDescuento: a stored approval for this uuid, cashier
                // and percentage is reused. Otherwise a supervisor authorization must come with
                // the request.
                if (maximo is { } tope && pct > tope)
                {
                    descuento = s.Uuid is { Length: > 0 } uuid && _descuentos.TryGetValue(uuid, out var previo)
                                && previo.CajeroId == cajero.Id && pct <= previo.Maximo
                        ? (previo.SupervisorId, previo.Nombre)
                        : Autorizacion(AccionDescuento, d,
                            $"Un descuento de {pct:0.##}% supera el máximo del cajero ({tope:0.##}%). Requiere un supervisor.");
                }
                // Payments default to an empty dictionary. _existenciaDeOtraTienda is passed to
                // VenderAsync along with the request.
                var venta = await vs.VenderAsync(new SolicitudVenta(Lineas(s), s.DescuentoGlobalPct, s.ClienteId,
                    s.Pagos ?? new Dictionary<long, decimal>(), cajero.Id, s.Referencias, s.Uuid, s.Tipo, s.Tarjetas,
                    _existenciaDeOtraTienda));
                // The discount and price grants are logged only once the sale exists, with the
                // sale number. If VenderAsync throws, the stored approvals stay in place for a
                // retry.
                if (descuento is { } autorizo)
                    RegistrarAutorizacion(AccionDescuento, cajero, autorizo.Id, autorizo.Nombre, venta.Numero, $"Descuento {pct:0.##}%");
                if (s.Uuid is { Length: > 0 } hecha)
                    _descuentos.Remove(hecha);
                // Runs before the printing below, with the request, the cashier and the sale just
                // made.
                MarcarCotizacionFacturada(d, cajero, venta);
                foreach (var cambio in cambiados)
                {
                    RegistrarAutorizacion(AccionPrecio, cajero, cambio.SupervisorId, cambio.Nombre, venta.Numero,
                        $"{cambio.Producto.Codigo} {cambio.Producto.Descripcion}: {cambio.Original:N2} → {cambio.Precio:N2} (sin ITBIS)");
                    _precios.Remove((cambio.Producto.Id, cambio.Precio));
                }
                // Printing is skipped only when imprimir is explicitly false. A missing flag
                // prints.
                var impresion = d.TryGetProperty("imprimir", out var imprimir) && imprimir.ValueKind == JsonValueKind.False
                    ? new { ok = true, omitida = true, mensaje = (string?)null }
                    : await ImprimirAsync(venta, cajero.Nombre, false);
                // The drawer opens only when the drawer is active and some cash form of payment
                // has a positive amount. For example, a card-only sale leaves it closed.
                var efectivo = vs.FormasPago().Where(f => f.Codigo == DistribucionPagos.Efectivo).Select(f => f.Id).ToHashSet();
                if (GavetaActiva() && (s.Pagos ?? new Dictionary<long, decimal>()).Any(p => efectivo.Contains(p.Key) && p.Value > 0))
                    AbrirGavetaEnSilencioAsync();
                return new { venta = Resumen(venta), impresion };
            }
            case "reintentarFirma":
            {
                var cajero = Requerir();
                // The signature is retried through vs.ReintentarFirmaAsync, and the sale it
                // returns is printed and summarized.
                var venta = await vs.ReintentarFirmaAsync(Texto("uuid"));
                var resumen = Resumen(venta);
                return new { venta = resumen, impresion = await ImprimirAsync(venta, cajero.Nombre, false) };
            }
            case "reimprimir":
            {
                var cajero = Requerir();
                var venta = App.Base.Venta(Texto("uuid")) ?? throw new ArgumentException("Venta no encontrada.");
                // Only a signed sale can be reprinted. The original flag true sends false to
                // ImprimirAsync, and its absence sends true.
                if (venta.Estado != "FIRMADA")
                    throw new InvalidOperationException("La venta no está firmada todavía.");
                var original = d.ValueKind == JsonValueKind.Object && d.TryGetProperty("original", out var valor) && valor.ValueKind == JsonValueKind.True;
                return await ConFormato(Texto("formato"), () => ImprimirAsync(venta, cajero.Nombre, !original));
            }
            case "movimiento":
            {
                var cajero = Requerir();
                // Cash movements need the movimiento screen. A missing monto is passed as 0.
                EnPantalla("movimiento");
                return vs.RegistrarMovimiento(Texto("tipo"), Cifra("monto"), Texto("descripcion"), cajero.Id);
            }
            case "resumen":
                // Returns the current turno summary, shaped by ResumenDeTurno.
                Requerir();
                return ResumenDeTurno(vs.Resumen());
            case "resumenColmado":
            {
                Requerir();
                // The colmado summary reads up to 100000 sales of the turno. It counts distinct
                // clients with credit sales, so two credit sales to one client count once.
                EnPantalla("cortex");
                var resumen = vs.Resumen();
                var turno = resumen.Turno.Uuid;
                var fiadas = App.Base.VentasDelTurno(turno, 100000).Where(v => v.ClienteId.HasValue && v.EsCredito).ToList();
                return new
                {
                    resumen = ResumenDeTurno(resumen),
                    porHora = App.Base.VentasPorHora(turno),
                    masVendidos = App.Base.MasVendidosDelTurno(turno, 8),
                    porAcabarse = App.Base.PorAcabarse(turno, 10m, 8),
                    fiadoClientes = fiadas.Select(v => v.ClienteId!.Value).Distinct().Count(),
                };
            }
            case "corteX":
            {
                var cajero = Requerir();
                EnPantalla("cortex");
                var resumen = vs.Resumen();
                // Prints a partial report with no counted amount and the true flag, and closes
                // nothing. The same summary is returned to the screen.
                await ImprimirReporteAsync(Tickets.Cierre(resumen, vs.Config(), cajero.Nombre, null, true, null, Electronicas(resumen)));
                return ResumenDeTurno(resumen);
            }
            case "guardarTema":
            {
                var tema = Texto("tema");
                // Only the four listed themes are accepted. The theme is saved for the logged-in
                // cashier, if any, and always as the last one used.
                if (tema is not ("claro" or "gris" or "crema" or "oscuro"))
                    throw new ArgumentException("Tema desconocido.");
                if (_cajero is { } cajero)
                    App.Base.GuardarConfig($"tema_u_{cajero.Id}", tema);
                App.Base.GuardarConfig("tema_ultimo", tema);
                return new { tema };
            }
            case "estadoTurno":
            {
                // Asks online whether a close was requested only when a turno is open and no
                // request is known yet. CierreSolicitado is then evaluated again after the query
                // instead of reusing the first result.
                var turno = vs.TurnoAbierto();
                if (turno != null && !CierreSolicitado(TryConfig(), turno))
                    await ConsultarCierreEnLineaAsync(turno.Uuid);
                return new { turno = turno != null, cierreSolicitado = CierreSolicitado(TryConfig(), turno) };
            }
            case "cerrarPorErp":
            {
                // Needs no cashier. It only proceeds when the close was requested for this turno,
                // and it closes with no counted amount.
                var config = vs.Config();
                var turno = vs.TurnoAbierto() ?? throw new InvalidOperationException("No hay turno abierto.");
                if (!CierreSolicitado(config, turno))
                    throw new InvalidOperationException("El ERP no pidió cerrar este turno.");
                // The report names the logged-in cashier, or the turno's own user when nobody is
                // logged in.
                var nombre = _cajero?.Nombre ?? turno.Usuario;
                var resumen = vs.CerrarTurno(null);
                _cierreConfirmado = null;
                Registro.Info("Cierre", "Turno de " + turno.Usuario + " cerrado a pedido de K-ERP (sin contar)");
                return new { impreso = await ImprimirReporteAsync(Tickets.Entrega(resumen, config, nombre, "CIERRE SOLICITADO DESDE K-ERP")) };
            }
            case "cerrarTurno":
            {
                var cajero = Requerir();
                // The PIN confirmation expires after two hours. For example, a confirmation at
                // 9:00 is accepted until 11:00 and then must be repeated.
                if (_cierreConfirmado is not { } confirmado || DateTimeOffset.Now - confirmado > TimeSpan.FromHours(2))
                    throw new InvalidOperationException("Confirme el cierre con su PIN.");
                // Handing over without counting is allowed only when this register balances in the
                // office or a close was requested for the open turno.
                if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("entregar", out var entregar) && entregar.ValueKind == JsonValueKind.True)
                {
                    var config = vs.Config();
                    if (!config.Caja.CuadreEnOficina && !CierreSolicitado(config, vs.TurnoAbierto()))
                        throw new InvalidOperationException("Esta caja cuadra en la estación: cuente el efectivo.");
                    var entregado = vs.CerrarTurno(null);
                    _cierreConfirmado = null;
                    Registro.Info("Cierre", cajero.Nombre + " entregó la caja sin contar (cuadre en oficina)");
                    var impresoEntrega = await ImprimirReporteAsync(Tickets.Entrega(entregado, config, cajero.Nombre, "CUADRE EN OFICINA"));
                    return new { entregado = true, impreso = impresoEntrega };
                }
                var contado = Cifra("contado");
                // The breakdown is built before CerrarTurno, so if it throws the turno stays open.
                var desglose = Desglose(d, contado);
                var resumen = vs.CerrarTurno(contado);
                _cierreConfirmado = null;
                var impreso = await ImprimirReporteAsync(Tickets.Cierre(resumen, vs.Config(), cajero.Nombre, contado, false, desglose, Electronicas(resumen)));
                // diferencia is counted minus expected. For example, 5000 counted against 5100
                // expected gives -100.
                return new { resumen = ResumenDeTurno(resumen), contado, diferencia = contado - resumen.Esperado, impreso };
            }
            case "buscarFacturaDevolucion":
            {
                Requerir();
                EnPantalla("devolucion");
                // The invoice is cached by its encf, so devolver can use it without another
                // search, and the screen gets the notas that can be issued against it.
                var factura = await App.Devoluciones.BuscarFacturaAsync(Texto("texto"));
                _facturasDevolucion[factura.Encf] = factura;
                var nodo = JsonSerializer.SerializeToNode(factura, Json)!.AsObject();
                nodo["notas"] = JsonSerializer.SerializeToNode(Comprobantes.NotasPara(factura.Encf, App.Base.ComprobantesRestantes()), Json);
                return nodo;
            }
            case "devolver":
            {
                var cajero = Requerir();
                var s = JsonSerializer.Deserialize<SolicitudDevPantalla>(d.GetRawText(), Json)!;
                // Only an invoice found by the last search can be returned. A missing one makes
                // the cashier search again.
                var factura = _facturasDevolucion.GetValueOrDefault(s.Encf) ?? throw new ArgumentException("Busque la factura de nuevo.");
                // A supervisor who opened the devolución screen covers the return. Otherwise a
                // one-time AccionDevolucion authorization must come with the request.
                var (supId, supNombre) = SupervisorDePantalla("devolucion")
                    ?? Autorizacion(AccionDevolucion, d, "Las devoluciones requieren la autorización de un supervisor.");
                var devolucion = await App.Devoluciones.DevolverAsync(new SolicitudDevolucion(
                    factura,
                    s.Lineas.Select(l => new LineaADevolver(l.Linea, l.Cantidad)).ToList(),
                    s.Motivo ?? "",
                    s.Reembolso ?? "",
                    s.Referencia,
                    cajero.Id,
                    string.IsNullOrWhiteSpace(s.TipoNota) ? null : s.TipoNota));
                // The cached invoice is dropped after a successful return, so another return on
                // the same invoice needs a fresh search.
                _facturasDevolucion.Remove(s.Encf);
                RegistrarAutorizacion(AccionDevolucion, cajero, supId, supNombre, factura.Encf,
                    $"{devolucion.Encf} · RD$ {devolucion.Totales.Total:N2}");
                var impresion = await ImprimirNotaAsync(devolucion, cajero.Nombre, false);
                // The drawer opens only for a cash refund and only when the drawer is active.
                if (s.Reembolso == "EFECTIVO" && GavetaActiva())
                    AbrirGavetaEnSilencioAsync();
                return new { devolucion = ResumenDev(devolucion), impresion };
            }
            case "reintentarFirmaDevolucion":
            {
                var cajero = Requerir();
                // The signature is retried through App.Devoluciones, and the note it returns is
                // printed and summarized.
                var devolucion = await App.Devoluciones.ReintentarFirmaAsync(Texto("uuid"));
                var resumen = ResumenDev(devolucion);
                return new { devolucion = resumen, impresion = await ImprimirNotaAsync(devolucion, cajero.Nombre, false) };
            }
            case "reimprimirDevolucion":
            {
                var cajero = Requerir();
                var devolucion = App.Base.Devolucion(Texto("uuid")) ?? throw new ArgumentException("Devolución no encontrada.");
                // Only a signed return can be reprinted, and the print passes true as its last
                // argument.
                if (devolucion.Estado != "FIRMADA")
                    throw new InvalidOperationException("La devolución no está firmada todavía.");
                return await ConFormato(Texto("formato"), () => ImprimirNotaAsync(devolucion, cajero.Nombre, true));
            }
            case "devolucionesTurno":
            {
                Requerir();
                var turno = vs.TurnoAbierto() ?? throw new InvalidOperationException("No hay turno abierto.");
                // Lists at most 100 returns of the open turno, and fails when no turno is open.
                return App.Base.DevolucionesDelTurno(turno.Uuid, 100).Select(ResumenDev);
            }
            case "consultarNotaCredito":
                Requerir();
                return await vs.ConsultarNotaCreditoAsync(Texto("ncf"));
            case "reservarNotaCredito":
                Requerir();
                // A missing monto is passed as 0m together with the ncf and the sale uuid.
                return await vs.ReservarNotaCreditoAsync(Texto("ncf"), Cifra("monto"), Texto("ventaUuid"));
            case "ponerEnEspera":
            {
                var cajero = Requerir();
                if (!d.TryGetProperty("solicitud", out var solicitud) || !d.TryGetProperty("pantalla", out var pantalla))
                    throw new ArgumentException("Nada que poner en espera.");
                var s = JsonSerializer.Deserialize<SolicitudPantalla>(solicitud.GetRawText(), Json)!;
                if (s.Lineas.Count == 0)
                    throw new ArgumentException("El carrito está vacío.");
                // The held total comes from Cotizar, not from the screen. A blank label becomes
                // "Venta HH:mm" and is cut to 60 characters.
                var totales = vs.Cotizar(Lineas(s), s.DescuentoGlobalPct, s.ClienteId, s.Tipo).Totales;
                var etiqueta = Texto("etiqueta").Trim();
                if (etiqueta.Length == 0)
                    etiqueta = $"Venta {DateTime.Now:HH:mm}";
                if (etiqueta.Length > 60)
                    etiqueta = etiqueta.Substring(0, 60);
                // The raw pantalla JSON is stored as it came, and the count is read after saving,
                // so it includes this sale.
                return new
                {
                    id = App.Base.GuardarEnEspera(etiqueta, cajero.Id, cajero.Nombre, totales.Total, s.Lineas.Count, pantalla.GetRawText()),
                    total = totales.Total,
                    cantidad = App.Base.VentasEnEspera().Count,
                };
            }
            case "ventasEnEspera":
                Requerir();
                return App.Base.VentasEnEspera();
            case "recuperarEspera":
            {
                Requerir();
                // A missing id becomes 0. A null result is reported as the sale no longer being on
                // hold.
                var guardada = App.Base.TomarDeEspera(Entero("id") ?? 0) ?? throw new ArgumentException("Esa venta ya no está en espera.");
                // Clone gives an element that does not depend on the JsonDocument it came from.
                return JsonDocument.Parse(guardada).RootElement.Clone();
            }
            case "eliminarEspera":
                Requerir();
                return App.Base.EliminarDeEspera(Entero("id") ?? 0);
            case "categorias":
            {
                Requerir();
                var conProductos = App.Base.CategoriasConProductos();
                // Only categories that have products in the local database are shown. A null list
                // from the configuration counts as empty.
                return (vs.Config().Categorias ?? new List<CategoriaDto>()).Where(c => conProductos.Contains(c.Id));
            }
            case "productosMasVendidos":
                Requerir();
                // Returns up to 60 products from the configured best-seller list, with the current
                // tax rates.
                return App.Base.ProductosMasVendidos(vs.Config().MasVendidos, 60, vs.Tasas());
            case "productosPorCategoria":
                Requerir();
                // A missing categoriaId becomes 0, and at most 300 products are returned.
                return App.Base.ProductosPorCategoria(Entero("categoriaId") ?? 0, 300, vs.Tasas());
            case "tiposComprobante":
            {
                Requerir();
                var (opciones, porDefecto) = vs.TiposComprobante(Entero("clienteId"));
                // The choices and the default depend on the client. A missing clienteId is passed
                // as null.
                return new { opciones, porDefecto };
            }
            case "crearCliente":
            {
                var cajero = Requerir();
                var creado = await App.Clientes.CrearAsync(new SolicitudCliente(Texto("nombre"), Texto("rncCedula"), Texto("telefono"),
                    Texto("email"), Texto("direccion"), Texto("tipoComprobante"), Texto("razonSocial")), cajero.Id);
                // The reply says whether the client was created online, whether it already
                // existed, and any warning to show.
                return new { cliente = creado.Cliente, creado.EnLinea, creado.Existente, creado.Aviso };
            }
            case "padronDgii":
                Requerir();
                return await App.Clientes.PadronAsync(Texto("rncCedula"));
            case "ventasTurno":
            {
                Requerir();
                var turno = vs.TurnoAbierto() ?? throw new InvalidOperationException("No hay turno abierto.");
                return App.Base.VentasDelTurno(turno.Uuid, 100).Select(Resumen);
            }
            default:
                // Any other action is accepted only if it is one of AccionesMuebleria, and it runs
                // inside ConFormato with the requested format.
                if (!AccionesMuebleria.Contains(accion))
                    throw new ArgumentException("Acción desconocida: " + accion);
                return await ConFormato(Texto("formato"), () => MuebleriaAsync(accion, d));
        }
    }
}
