using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Reflection;
using System.Text;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using SytaNor.Core.Api;
using SytaNor.Core.Sincronizacion;
using SytaNor.Core.Ventas;
using SytaNor.Impresion;
using BCrypt.Net;

namespace SytaNor.App;

sealed partial class ControladorPos(Composicion app)
{
    private Composicion App => app;
    static readonly HashSet<string> PermisosInventario = ["inventario", "inv_entrada", "inv_salida", "inv_conteo", "inv_productos"];
    Cajero? _cajero;
    /// <summary>
    /// The mapping ignores case. Null and unknown types fall back to the general "inventario"
    /// permission.
    /// </summary>
    static string PermisoAjuste(string tipo) => (tipo ?? "").ToUpperInvariant() switch
    {
        "ENTRADA" => "inv_entrada",
        "SALIDA" => "inv_salida",
        "CONTEO" => "inv_conteo",
        _ => "inventario"
    };
    /// <summary>El permiso que cada acción representa.</summary>
    private static string? PermisoDe(string accion) => accion switch
    {
        AccionDevolucion => "devolucion",
        AccionDescuento => "descuento",
        AccionGaveta => "gaveta",
        AccionPrecio => "precio",
        AccionInventario => "inventario",
        _ => null
    };
    /// <summary>
    /// A close counts as requested if polling flagged this shift's UUID, or if the bootstrap's open
    /// shift is this one with state CIERRE_SOLICITADO, compared without regard to case.
    /// </summary>
    bool CierreSolicitado(SytaNor.Core.Api.Bootstrap? boot, SytaNor.Core.Ventas.Turno? turno) => turno != null &&
        (_cierrePedidoUuid == turno.Uuid || (boot?.TurnoAbierto is { } abierto && abierto.Uuid == turno.Uuid && string.Equals(abierto.Estado, "CIERRE_SOLICITADO", StringComparison.OrdinalIgnoreCase)));

    /// <summary>Pregunta a la nube, a lo sumo cada tanto, si se pidió cerrar el turno.</summary>
    async Task ConsultarCierreEnLineaAsync(string uuid)
    {
        // The next check time is set before the call, so a failed or slow request still waits at
        // least ten seconds before retrying.
        if (DateTimeOffset.Now < _proximaConsultaCierre)
            return;
        _proximaConsultaCierre = DateTimeOffset.Now + CadaConsultaCierre;
        var api = App.Caja.ApiEnLinea();
        if (api is null)
            return;
        try
        {
            // The request is cut off after five seconds. Any other failure is swallowed, and the
            // shift stays as it was.
            using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var estado = await api.EstadoTurnoAsync(uuid, limite.Token);
            if (string.Equals(estado.Estado, "CIERRE_SOLICITADO", StringComparison.OrdinalIgnoreCase))
                _cierrePedidoUuid = uuid;
        }
        catch (BrariVikApiException ex) when (ex.Status == 404 || ex.Status == 405)
        {
            // El servidor no conoce la consulta: se vuelve a preguntar en media hora.
            _proximaConsultaCierre = DateTimeOffset.Now + TimeSpan.FromMinutes(30);
        }
        catch (Exception)
        {
            // Sin respuesta: se vuelve a preguntar en la próxima consulta.
        }
    }

    Cajero Requerir() => _cajero ?? throw new InvalidOperationException("Ingrese con su PIN.");

    public const string AccionDevolucion = "DEVOLUCION", AccionDescuento = "DESCUENTO", AccionGaveta = "GAVETA", AccionPrecio = "PRECIO", AccionInventario = "INVENTARIO", AccionPantalla = "PANTALLA";
    readonly Dictionary<string, (string Accion, long CajeroId, string Nombre, DateTimeOffset Hasta)> _autorizaciones = [];
    /// <summary>Cada pantalla supervisada, quién autorizó y hasta cuándo.</summary>
    readonly Dictionary<string, (long CajeroId, string Nombre, DateTimeOffset Hasta)> _pantallas = [];
    static readonly TimeSpan DuracionPantalla = TimeSpan.FromMinutes(5);
    /// <summary>Qué pantallas están detrás de un permiso y cuál la abre.</summary>
    static readonly Dictionary<string, string> Pantallas = new()
    {
        ["inventario"] = "inventario",
        ["configuracion"] = "config_global",
        ["usuarios"] = "usuarios",
        ["diagnostico"] = "diagnostico",
        ["red"] = "red",
        ["datos_tienda"] = "datos_tienda",
        ["impresora"] = "impresora",
        ["cajon"] = "cajon",
        ["importador"] = "config_global",
        ["actualizar_catalogo"] = "config_global",
        ["sincronizar_nube"] = "config_global",
        ["probar_conexion"] = "config_global",
        ["exportar_backup"] = "backup",
        ["listas_precios"] = "precio",
        ["cuadre"] = "cuadre",
        ["devolucion"] = "devolucion",
        ["cortex"] = "cuadre",
        ["movimiento"] = "cuadre",
    };
    DateTimeOffset? _cierreConfirmado;
    /// <summary>
    /// Permiso de inventario vigente por operación y cajero.
    /// </summary>
    readonly Dictionary<string, (long SupervisorId, string Nombre, long CajeroId, DateTimeOffset Hasta)> _permisosInventario = [];
    /// <summary>
    /// This key stands for an approval covering every inventory operation.
    /// </summary>
    const string TodoElInventario = "*";

    static readonly TimeSpan DuracionPermisoInventario = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Precio aprobado para un producto en esta sesión. Lleva el id del
    /// supervisor que lo aprobó y el precio original.
    /// </summary>
    readonly Dictionary<(long ProductoId, decimal Precio), (long SupervisorId, string Nombre, decimal PrecioOriginal)> _precios = [];
    readonly Dictionary<string, (decimal Maximo, long SupervisorId, string Nombre, long CajeroId)> _descuentos = [];
    readonly HashSet<(long ProductoId, decimal Precio)> _preciosCotizacion = [];
    readonly Dictionary<long, SytaNor.Core.Api.CotizacionErp> _cotizacionesErp = [];
    /// <summary>Facturas encontradas para devolver.</summary>
    readonly Dictionary<string, SytaNor.Core.Ventas.FacturaOrigen> _facturasDevolucion = [];
    /// <summary>Qué operaciones autoriza un PIN de supervisor.</summary>
    public static readonly string[] Acciones = [AccionDevolucion, AccionDescuento, AccionGaveta, AccionPrecio, AccionInventario];
    string? _cierrePedidoUuid;
    DateTimeOffset _proximaConsultaCierre;
    static readonly TimeSpan CadaConsultaCierre = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // Verificar un PIN con bcrypt es lento a propósito. Lo verificado queda en la
    // memoria del proceso, con una sal y un hash propios, hasta que cambie el PIN.
    readonly ConcurrentDictionary<long, (string Hash, byte[] Sal, byte[] Comprobante)> _pinesVerificados = [];
    public const string ClaveModoMuebleria = "modo_muebleria";
    public const string ClaveImpresoMuebleria = "mueb_impreso";
    internal const string PrefijoVentaMuebleria = "mueb_v_";
    readonly HashSet<(long ProductoId, decimal Precio)> _preciosMuebleria = [];
    bool _existenciaDeOtraTienda;
    /// <summary>Lo traído a la pantalla de separados, guardado por UUID.</summary>
    readonly Dictionary<string, JsonElement> _separadosCargados = [];
    readonly Dictionary<string, JsonElement> _planesCargados = [];
    static readonly string[] Frecuencias = ["weekly", "biweekly", "monthly"];
    static readonly string[] Tandas = ["MANANA", "TARDE", "CUALQUIERA"];

    string? _formatoForzado;

    System.Collections.Generic.IReadOnlyList<(int Denominacion, int Cantidad)>? Desglose(JsonElement d, decimal contado)
    {
        // A missing breakdown returns null. A present breakdown must be an array whose items each
        // have integer denominacion and cantidad. Lines with a count of zero are dropped, and a
        // negative count or a denomination of zero or less is rejected.
        if (!d.TryGetProperty("desglose", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return null;
        var lineas = new System.Collections.Generic.List<(int, int)>();
        foreach (var item in arr.EnumerateArray())
        {
            var denominacion = item.GetProperty("denominacion").GetInt32();
            var cantidad = item.GetProperty("cantidad").GetInt32();
            if (denominacion <= 0 || cantidad < 0)
                throw new ArgumentException("El desglose de efectivo no es válido.");
            if (cantidad > 0)
                lineas.Add((denominacion, cantidad));
        }
        // The multiplication is done in decimal so large counts cannot overflow int. The sum must
        // equal the counted amount exactly: for example, 2×500 + 3×100 = 1300 passes only if
        // contado is 1300.
        if (lineas.Sum(x => (decimal)x.Item1 * x.Item2) != contado)
            throw new ArgumentException("El desglose de efectivo no suma lo contado.");
        // The result is sorted from the largest denomination down.
        return lineas.OrderByDescending(x => x.Item1).ToList();
    }

    /// <summary>
    /// The theme is looked up for the logged-in cashier first, then the last theme used, then
    /// "claro".
    /// </summary>
    string TemaActual() => (_cajero is { } c ? App.Base.LeerConfig($"tema_u_{c.Id}") : null)
        ?? App.Base.LeerConfig("tema_ultimo") ?? "claro";

    SytaNor.Core.Api.Bootstrap? TryConfig()
    {
        // A sales configuration error becomes null; other exceptions still propagate.
        try { return App.Ventas.Config(); }
        catch (VentaException) { return null; }
    }

    OpcionesTicket OpcionesImpresion() => new(
        App.Base.LeerConfig("ticket_desc_completa") == "1",
        App.Base.LeerConfig("ticket_precio_itbis") == "1");

    /// <summary>Todo lo que puede fallar al imprimir devuelve su mensaje en vez de reventar la llamada JS, que quedaba en silencio.</summary>
    async Task<object> ImprimirAsync(VentaLocal venta, string cajero, bool reimpresion = false)
    {
        try
        {
            var clienteNombre = venta.ClienteId is { } cid ? App.Base.Cliente(cid)?.NombreComercial : null;
            // Only these three exception types become a message to the caller; any other exception
            // still propagates.
            await App.Impresion.ImprimirFacturaAsync(Tickets.Factura(venta, App.Ventas.Config(), cajero, App.Ventas.FormasPago(), reimpresion, clienteNombre, OpcionesImpresion()), Matricial());
            return new { ok = true };
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or InvalidPrinterException)
        {
            Registro.Error("Impresión", ex);
            return new { ok = false, mensaje = ex.Message };
        }
    }

    async Task<object> ImprimirNotaAsync(SytaNor.Core.Ventas.DevolucionLocal devolucion, string cajero, bool reimpresion = false)
    {
        try
        {
            await App.Impresion.ImprimirFacturaAsync(Tickets.NotaCredito(devolucion, App.Ventas.Config(), cajero, reimpresion, OpcionesImpresion()), Matricial());
            return new { ok = true };
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or InvalidPrinterException)
        {
            Registro.Error("Impresión", ex);
            return new { ok = false, mensaje = ex.Message };
        }
    }

    async Task<object> ImprimirReporteAsync(SytaNor.Impresion.ReporteGeneral reporte)
    {
        try
        {
            await App.Impresion.ImprimirReporteAsync(reporte, Matricial());
            return new { ok = true };
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or InvalidPrinterException)
        {
            Registro.Error("Impresión", ex);
            return new { ok = false, mensaje = ex.Message };
        }
    }

    static object Resumen(VentaLocal venta) => new
    {
        venta.Uuid, venta.Numero, venta.Encf, venta.Fecha,
        venta.Estado, venta.ClienteNombre, total = venta.Totales.Total,
        cambio = venta.Pagos.Cambio, saldo = venta.Pagos.Saldo, venta.CodigoSeguridad
    };

    (int Cantidad, decimal Total) Electronicas(SytaNor.Core.Ventas.ResumenTurno r) => App.Base.VentasElectronicas(r.Turno.Uuid);

    /// <summary>El resumen del turno, con las ventas electrónicas por separado.</summary>
    object ResumenDeTurno(SytaNor.Core.Ventas.ResumenTurno r)
    {
        var e = Electronicas(r);
        return new
        {
            r.Turno,
            r.Ventas,
            r.TotalVendido,
            r.Itbis,
            electronicas = new { ventas = e.Cantidad, total = e.Total },
            porFormaPago = r.PorFormaPago.Select(f => new { Codigo = f.Codigo, Descripcion = f.Etiqueta, Monto = f.Monto }),
            porTarjeta = r.PorTarjeta?.Select(t => new { Nombre = t.Marca, Monto = t.Monto }),
            r.EfectivoVentas,
            r.Ingresos,
            r.Cobros,
            r.Egresos,
            r.Retiros,
            r.Esperado,
            r.Devoluciones,
            r.TotalDevuelto,
            r.DevolucionesEfectivo
        };
    }

    static object ResumenCot(SytaNor.Datos.CotizacionLocal q) => new
    {
        q.Uuid, q.Numero, q.Origen, q.ErpNumero, q.ClienteId, q.ClienteNombre, q.Fecha, q.ValidoHasta,
        q.Estado, q.Vencida, q.Total, q.FacturaUuid, q.SyncError
    };

    static object ResumenDev(SytaNor.Core.Ventas.DevolucionLocal d) => new
    {
        d.Uuid, d.Numero, d.Encf, d.Fecha, d.Estado,
        d.Reembolso, facturaEncf = d.Factura.Encf,
        total = d.Totales.Total, d.CodigoSeguridad
    };

    /// <summary>
    /// Comprueba un PIN. BCrypt es lento a propósito, así que lo verificado se guarda por el hash exacto: guardar un PIN nuevo lo cambia y obliga a verificar otra vez.
    /// </summary>
    bool PinValido(SytaNor.Core.Api.UsuarioCajaDto u, string pin)
    {
        // PINs shorter than four characters are rejected before the cache or bcrypt is touched.
        // When the cache entry matches the current hash, only the fast salted comparison runs, and
        // it compares in constant time.
        if (pin.Length < 4)
            return false;
        // Lo guardado es un hash con sal propia, sólo en memoria y nunca en disco.
        if (_pinesVerificados.TryGetValue(u.Id, out var anterior) && anterior.Hash == u.PinHash)
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(anterior.Comprobante, HashRapido(anterior.Sal, pin));

        bool ok;
        try
        {
            ok = BCrypt.Net.BCrypt.Verify(pin, u.PinHash);
        }
        catch (SaltParseException)
        {
            // A stored hash that bcrypt cannot parse counts as a wrong PIN instead of an error,
            // and nothing is cached.
            ok = false;
        }
        if (ok)
        {
            // Each verified PIN gets a fresh 16-byte random salt, so the cached SHA-256 is never
            // the same for two users or two logins. The entry stores the bcrypt hash it was
            // checked against; when the stored PinHash changes, the cached check no longer applies
            // and bcrypt runs again, overwriting the entry.
            var sal = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
            _pinesVerificados[u.Id] = (u.PinHash, sal, HashRapido(sal, pin));
        }
        return ok;
    }

    static byte[] HashRapido(byte[] sal, string pin)
    {
        // The salt bytes come first, then the UTF-8 PIN bytes. For example, a 16-byte salt and the
        // PIN "1234" give 20 bytes to hash. The order has to stay the same between storing and
        // checking.
        var p = Encoding.UTF8.GetBytes(pin);
        var datos = new byte[sal.Length + p.Length];
        sal.CopyTo(datos, 0);
        p.CopyTo(datos, sal.Length);
        return System.Security.Cryptography.SHA256.HashData(datos);
    }

    (long Id, string Nombre) Autorizacion(string accion, JsonElement d, string mensaje)
    {
        var actual = Requerir();
        // Lo que el cajero ya puede hacer por su cuenta no necesita a nadie más: con ser supervisor, o con su perfil, sigue siendo respuesta inmediata.
        if (actual.Supervisor)
            return (actual.Id, actual.Nombre);
        // PermisoDe returns null for PANTALLA and for unknown actions, so those always need a
        // supervisor code unless the current user is a supervisor.
        var permiso = PermisoDe(accion);
        if (permiso is not null && actual.Puede(permiso))
            return (actual.Id, actual.Nombre);
        var candidatos = new System.Collections.Generic.List<string>();
        if (d.ValueKind == JsonValueKind.Object)
        {
            if (d.TryGetProperty("autorizacion", out var uno) && uno.ValueKind == JsonValueKind.String)
                candidatos.Add(uno.GetString()!);
            if (d.TryGetProperty("autorizaciones", out var varios) && varios.ValueKind == JsonValueKind.Array)
                candidatos.AddRange(varios.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!));
        }
        foreach (var codigo in candidatos)
        {
            // An authorization code is removed as soon as it matches the action, even when it has
            // already expired, so each code works at most once. Hasta is the deadline:
            // the code counts only while it is at or after now. Codes issued for a different
            // action stay in place for their own action.
            if (_autorizaciones.TryGetValue(codigo, out var autorizado) && autorizado.Accion == accion)
            {
                _autorizaciones.Remove(codigo);
                if (autorizado.Hasta >= DateTimeOffset.Now)
                    return (autorizado.CajeroId, autorizado.Nombre);
            }
        }
        throw new RequiereSupervisorException(accion, mensaje);
    }

    /// <summary>Si el cajero actual entró detrás de un supervisor, quién fue: queda en el ticket o en el movimiento, y lo exigido después deja de pedir nada.</summary>
    (long Id, string Nombre)? SupervisorDePantalla(string pantalla)
    {
        var actual = _cajero;
        // A supervisor or a logged-out session gets null, so no separate approver is recorded for
        // them.
        if (actual is null || actual.Supervisor)
            return null;
        return _pantallas.TryGetValue(pantalla, out var autorizada) && autorizada.Hasta > DateTimeOffset.Now ? (autorizada.CajeroId, autorizada.Nombre) : null;
    }

    /// <summary>Si el usuario puede abrir la pantalla, listo; si un supervisor ya la abrió hace un momento, vale otra vez; si no, para. Y prolonga el vencimiento, para que un supervisor que sigue usándola no se quede cerrado en mitad del trabajo.</summary>
    void EnPantalla(string pantalla)
    {
        if (Requerir().PuedePantalla(pantalla))
            return;
        if (_pantallas.TryGetValue(pantalla, out var autorizada) && autorizada.Hasta > DateTimeOffset.Now)
        {
            // This renews a supervisor-opened screen for another five minutes on each use. Once
            // the deadline has passed, only a new supervisor PIN reopens it.
            _pantallas[pantalla] = autorizada with { Hasta = DateTimeOffset.Now + DuracionPantalla };
            return;
        }
        throw new InvalidOperationException("Esta pantalla requiere el PIN de un supervisor. Ciérrela y vuelva a entrar.");
    }

    /// <summary>
    /// Obtiene el permiso de inventario cuando la operación es crítica.
    /// Puede resolverse de inmediato o reutilizar la última aprobación vigente
    /// de ese supervisor para el mismo cajero y operación durante cinco minutos.
    /// </summary>
    (long Id, string Nombre) PermisoInventario(JsonElement d, string permiso, string mensaje)
    {
        var actual = Requerir();
        if (actual.Puede(permiso))
            return (actual.Id, actual.Nombre);
        // The specific permission is checked first, then the "*" entry. A match only counts for
        // the cashier who was logged in when it was granted. Each use pushes the deadline five
        // minutes ahead, so an approval used at least every five minutes never lapses.
        foreach (var operacion in new[] { permiso, TodoElInventario })
        {
            if (_permisosInventario.TryGetValue(operacion, out var vigente)
                && vigente.CajeroId == actual.Id
                && vigente.Hasta > DateTimeOffset.Now)
            {
                _permisosInventario[operacion] = vigente with
                {
                    Hasta = DateTimeOffset.Now + DuracionPermisoInventario
                };
                return (vigente.SupervisorId, vigente.Nombre);
            }
        }

        var (supervisorId, supervisorNombre) = Autorizacion(AccionInventario, d, mensaje);
        // A new approval is stored under the specific permission only, with the current cashier
        // and a five-minute deadline.
        _permisosInventario[permiso] = (supervisorId, supervisorNombre, actual.Id, DateTimeOffset.Now + DuracionPermisoInventario);
        return (supervisorId, supervisorNombre);
    }

    private static string TextoNodo(System.Text.Json.Nodes.JsonObject o, string k)
        => o[k] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var t) ? t : null;

    static JsonObject Objeto(JsonElement d, string nombre)
    {
        if (d.ValueKind != JsonValueKind.Object || !d.TryGetProperty(nombre, out var x) || x.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("Faltan los datos.");
        // Re-parsing the raw text gives a mutable JsonObject that is independent of the element's
        // document.
        return JsonNode.Parse(x.GetRawText())!.AsObject();
    }

    object ConfigVenta(SytaNor.Core.Ventas.ServicioVenta vs) => new
    {
        elegirPrecio = App.Base.LeerConfig("elegir_precio_linea") == "1",
        variosPrecios = vs.VariosPrecios(),
        modoColmado = vs.ModoColmado(),
        itbisVarias = vs.ItbisVentasVarias(),
        modoMuebleria = ModoMuebleria(),
        bloquearSinExistencia = vs.BloquearSinExistencia(),
        muebleriaDisponible = ConfigMuebleria() is not null,
        impresoMuebleria = App.Base.LeerConfig(ClaveImpresoMuebleria) == "matricial" ? "matricial" : "termica",
    };

    static decimal? NumeroNodo(JsonObject o, string k)
        => o[k] is JsonValue v ? (v.TryGetValue<decimal>(out var d) ? d : v.TryGetValue<double>(out var x) ? (decimal)x : null) : null;

    /// <summary>
    /// Mete el producto que el ERP acaba de responder en el catálogo de la caja, para que se pueda vender ahí mismo. Si falla, lo trae la próxima sincronización: no revienta un ajuste ya confirmado por eso.
    /// </summary>
    void ProductoAlCatalogo(JsonElement r, decimal? existencia)
    {
        try
        {
            if (!r.TryGetProperty("producto", out var p) || p.ValueKind != JsonValueKind.Object)
                return;
            // Si el producto ya existía, su existencia en la caja no se toca.
            if (r.TryGetProperty("ya_existia", out var yaExistia) && yaExistia.ValueKind == JsonValueKind.True)
                existencia = null;
            // Without a numeric id nothing is saved.
            if (Entero(p, "id") is not { } id)
                return;
            // Missing fields default to a price of 0, active, stock-controlled and not weighed.
            var producto = new SytaNor.Core.Api.ProductoDto(id, Texto(p, "codigo"), Texto(p, "codigo_balanza"), Texto(p, "descripcion") ?? "",
                Numero(p, "precio") ?? 0m, Entero(p, "impuesto_id"), Entero(p, "unidad_medida_id"), Entero(p, "categoria_id"),
                Texto(p, "imagen_url"), Logico(p, "activo", true), Logico(p, "controlstock", true), Logico(p, "es_pesado", false),
                Numero(p, "precio_2"), Numero(p, "precio_3"), null, null);
            App.Base.GuardarProductoDeCaja(producto, existencia);
        }
        catch (Exception ex)
        {
            Registro.Info("Inventario", "El producto llegará a la caja con la próxima sincronización: " + ex.Message);
        }

        static string? Texto(JsonElement o, string k)
            => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        static decimal? Numero(JsonElement o, string k)
            => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var n) ? n : null;

        static long? Entero(JsonElement o, string k)
            => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;

        static bool Logico(JsonElement o, string k, bool defecto)
            => o.TryGetProperty(k, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : defecto;
    }

    /// <summary>
    /// Actualiza el catálogo de la caja sin que el cajero espere. Si falla, la
    /// próxima sincronización lo deja al día.
    /// </summary>
    void ActualizarCatalogoEnSilencio()
    {
        // This is fire-and-forget. Failures are only logged, and the caller never waits for them.
        Task.Run(async () =>
        {
            try
            {
                await App.Caja.SincronizarAsync();
            }
            catch (Exception ex)
            {
                Registro.Info("Inventario", "El catálogo se actualizará en la próxima sincronización: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Imprime el acuse de cada movimiento del ajuste. Devuelve el resultado de la
    /// impresión, o null si no hay movimientos; el ajuste ya quedó hecho en el ERP.
    /// </summary>
    async Task<object?> ImprimirAjusteAsync(System.Text.Json.JsonElement resultado, string cajero, bool copia = false)
    {
        try
        {
            var datos = JsonSerializer.Deserialize<SytaNor.Core.Api.AjusteInventarioErp>(resultado, SytaNor.Core.Api.BrariVikJson.Opciones);
            // A result with no movements returns null and prints nothing.
            if (datos?.Movimientos is not { Count: > 0 })
                return null;
            // Every movement is printed. The first failed print is returned, else the last result.
            object? error = null;
            foreach (var movimiento in datos.Movimientos)
            {
                var impreso = await ImprimirReporteAsync(Tickets.AjusteInventario(movimiento, App.Ventas.Config(), cajero, copia));
                if (error is null || error.Equals(new { ok = true })) error = impreso;
            }
            return error;
        }
        catch (Exception ex)
        {
            Registro.Error("Imprimir ajuste", ex);
            return new { ok = false, mensaje = "El ajuste quedó hecho, pero no se pudo imprimir: " + ex.Message };
        }
    }

    SytaNor.Core.Api.BrariVikCliente ApiRequerida() => App.Caja.ApiEnLinea()
        ?? throw new InvalidOperationException("Esta caja no está vinculada a K-ERP.");

    async Task SubirPendientesAsync(SytaNor.Core.Api.BrariVikCliente api)
    {
        var subida = App.Caja.Subida;
        // Nothing is sent when there is no upload service or nothing is pending.
        if (subida is not null && subida.Pendientes() > 0)
            await subida.SubirAsync(api);
    }

    async Task SubirEnSilencioAsync()
    {
        try
        {
            var api = App.Caja.ApiEnLinea();
            if (api is not null)
                await SubirPendientesAsync(api);
        }
        catch (Exception ex)
        {
            Registro.Info("Subida", "Se subirá en la próxima sincronización: " + ex.Message);
        }
    }

    void MarcarCotizacionFacturada(JsonElement d, Cajero c, SytaNor.Core.Ventas.VentaLocal venta)
    {
        try
        {
            if (d.ValueKind != JsonValueKind.Object ||
                !d.TryGetProperty("cotizacion", out var cotizacion) ||
                cotizacion.ValueKind != JsonValueKind.Object)
                return;
            // An ERP quote id takes priority over a local UUID. Without a number, the label falls
            // back to "#" plus the id.
            if (Entero(cotizacion, "erpId") is { } erpId)
                App.Base.FacturarCotizacionErp(
                    erpId,
                    Texto(cotizacion, "erpUuid"),
                    Texto(cotizacion, "numero") ?? $"#{erpId}",
                    Entero(cotizacion, "clienteId"),
                    Texto(cotizacion, "clienteNombre"),
                    venta.Totales.Total,
                    c.Id,
                    c.Nombre,
                    venta.Uuid);
            else if (Texto(cotizacion, "uuid") is { } uuid)
                App.Base.FacturarCotizacion(uuid, venta.Uuid);
            // Quote-approved prices are cleared only after a quote was marked, and the upload then
            // runs without being awaited.
            _preciosCotizacion.Clear();
            _ = SubirEnSilencioAsync();
        }
        catch (Exception ex)
        {
            Registro.Error("Cotización", ex);
        }

        static string? Texto(JsonElement o, string k)
            => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        static long? Entero(JsonElement o, string k)
            => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
    }
}
