/*
 * Calls the ERP server's POS API for one paired cash register. Each public method builds a route
 * relative to `/api/pos/` and, when needed, an anonymous request body, then hands both to
 * `EnviarAsync`. `EnviarAsync` sends through `EnviarTextoAsync` and deserializes the reply with
 * `Leer` using the shared `BrariVikJson.Opciones`. `Token` and `VersionFirmador` are mutable and
 * are read at send time, so changes take effect on the next request. Pairing is the only
 * unauthenticated call, so every other call needs `Token` set first. All failures surface as
 * `BrariVikApiException`: transport problems carry status 0, non-success replies go through
 * `ErrorDesde`, and unreadable bodies use `RespuestaIlegible`.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SytaNor.Core.Sincronizacion;

namespace SytaNor.Core.Api;

/// Cliente de la API SytaNor del servidor ERP para una caja vinculada.
public sealed class BrariVikCliente
{
    /// <summary>
    /// The hardware and version headers go on every request; the signer header is added only when
    /// `VersionFirmador` is non-empty.
    /// </summary>
    public const string HeaderHardware = "X-SYTANOR-Hardware";
    public const string HeaderVersion = "X-SYTANOR-Version";
    public const string HeaderSigner = "X-SYTANOR-Signer";

    /// <summary>
    /// The injected client is never disposed here, so its lifetime stays with whoever created it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly string _hardwareUuid;
    private readonly string _versionApp;

    /// Fijada tras emparejar.
    public string? Token { get; set; }

    /// Versión del firmador; si está fijada se envía en cada petición.
    public string? VersionFirmador { get; set; }

    public BrariVikCliente(HttpClient http, Uri servidor, string hardwareUuid, string versionApp)
    {
        _http = http;
        _base = new Uri(servidor.GetLeftPart(UriPartial.Authority) + "/api/pos/");
        _hardwareUuid = hardwareUuid;
        _versionApp = versionApp;
    }

    /// <summary>
    /// Sent without `Authorization` because no token exists yet, and `VersionFirmador` is taken
    /// from whatever value it holds at call time.
    /// </summary>
    public Task<RespuestaEmparejar> EmparejarAsync(
        string codigo, string nombreEquipo, CancellationToken ct = default)
        => EnviarAsync<RespuestaEmparejar>(HttpMethod.Post, "dispositivos/emparejar",
            new
            {
                codigo,
                hardware_uuid = _hardwareUuid,
                nombre_equipo = nombreEquipo,
                version_app = _versionApp,
                version_signer = VersionFirmador,
            }, autenticado: false, ct);

    /// Devuelve la configuración y el texto JSON exacto recibido del servidor.
    public async Task<(Bootstrap Bootstrap, string BootstrapJson)> BootstrapAsync(CancellationToken ct = default)
    {
        // The body is read as text once and parsed from that text, so the returned string is
        // exactly what the server sent.
        var texto = await EnviarTextoAsync(HttpMethod.Get, "bootstrap", null, autenticado: true, ct);
        return (Leer<Bootstrap>(texto), texto);
    }

    public Task<PaginaCatalogo<T>> CatalogoAsync<T>(
        string recurso, string? cursor, int limite, CancellationToken ct = default)
    {
        // `recurso` is escaped so it stays a single path segment. The cursor is appended only when
        // non-empty, so a first page is requested as `?limite=N` alone.
        var ruta = $"catalogo/{Uri.EscapeDataString(recurso)}?limite={limite}";
        if (!string.IsNullOrEmpty(cursor)) ruta += "&cursor=" + Uri.EscapeDataString(cursor);
        return EnviarAsync<PaginaCatalogo<T>>(HttpMethod.Get, ruta, null, autenticado: true, ct);
    }

    /// <summary>
    /// `ToArray` turns the sequence into a concrete array before it goes into the body.
    /// </summary>
    public Task<RespuestaPrestamos> PrestamosAsync(
        IEnumerable<string> tipos, CancellationToken ct = default)
        => EnviarAsync<RespuestaPrestamos>(HttpMethod.Post, "ncf/prestamos",
            new { tipos = tipos.ToArray() }, autenticado: true, ct);

    public Task<RespuestaCertificado> CertificadoAsync(
        string llavePublicaPem, CancellationToken ct = default)
        => EnviarAsync<RespuestaCertificado>(HttpMethod.Post, "certificado",
            new { llave_publica_pem = llavePublicaPem }, autenticado: true, ct);

    public Task<ResultadoLote> SincronizarAsync(LoteSubida lote, CancellationToken ct = default)
        => EnviarAsync<ResultadoLote>(HttpMethod.Post, "sync", lote, autenticado: true, ct);

    /// <summary>
    /// The search text is trimmed before escaping, so `" A1 "` is sent as `q=A1`.
    /// </summary>
    public Task<FacturaRemota> BuscarFacturaAsync(string texto, CancellationToken ct = default)
        => EnviarAsync<FacturaRemota>(HttpMethod.Get,
            "facturas/buscar?q=" + Uri.EscapeDataString(texto.Trim()),
            null, autenticado: true, ct);

    /// <summary>
    /// The NCF is trimmed and upper-cased invariantly, so `" b0100 "` and `"B0100"` reach the same
    /// resource; `ReservarNotaCreditoAsync` applies the same normalization.
    /// </summary>
    public Task<NotaCreditoSaldo> NotaCreditoAsync(string ncf, CancellationToken ct = default)
        => EnviarAsync<NotaCreditoSaldo>(HttpMethod.Get,
            "notas-credito/" + Uri.EscapeDataString(ncf.Trim().ToUpperInvariant()),
            null, autenticado: true, ct);

    public Task<ReservaNotaCredito> ReservarNotaCreditoAsync(
        string ncf, decimal monto, string ventaUuid, CancellationToken ct = default)
        => EnviarAsync<ReservaNotaCredito>(HttpMethod.Post,
            "notas-credito/" + Uri.EscapeDataString(ncf.Trim().ToUpperInvariant()) + "/reservar",
            new { monto, venta_uuid = ventaUuid }, autenticado: true, ct);

    public Task<ClienteRemoto> CrearClienteAsync(
        string uuid, Clientes.SolicitudCliente c, long userId, CancellationToken ct = default)
        => EnviarAsync<ClienteRemoto>(HttpMethod.Post, "clientes", new
        {
            uuid,
            nombre = c.Nombre,
            razon_social = c.RazonSocial,
            rnc_cedula = c.RncCedula,
            telefono = c.Telefono,
            email = c.Email,
            direccion = c.Direccion,
            tipo_comprobante = c.TipoComprobante,
            user_id = userId,
        }, autenticado: true, ct);

    public Task<EstadoTurnoErp> EstadoTurnoAsync(string uuid, CancellationToken ct = default)
        => EnviarAsync<EstadoTurnoErp>(HttpMethod.Get, $"turno/{Uri.EscapeDataString(uuid)}/estado",
            null, autenticado: true, ct);

    public Task<PadronDgii> PadronAsync(string rnc, CancellationToken ct = default)
        => EnviarAsync<PadronDgii>(HttpMethod.Get, $"padron/{Uri.EscapeDataString(rnc)}", null, autenticado: true, ct);

    /// <summary>
    /// Invariant formatting keeps the query value free of culture-specific characters.
    /// </summary>
    public Task<PendientesCliente> CobrosPendientesAsync(long clienteId, CancellationToken ct = default)
        => EnviarAsync<PendientesCliente>(HttpMethod.Get,
            $"cobros/pendientes?cliente_id={clienteId.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            null, autenticado: true, ct);

    /// <summary>
    /// `cobro` is serialized as given with the shared options, so its shape is defined entirely by
    /// the caller.
    /// </summary>
    public Task<ResultadoCobro> CobrarAsync(object cobro, CancellationToken ct = default)
        => EnviarAsync<ResultadoCobro>(HttpMethod.Post, "cobros", cobro, autenticado: true, ct);

    public Task<ListaCotizacionesErp> CotizacionesAprobadasAsync(string texto, CancellationToken ct = default)
        => EnviarAsync<ListaCotizacionesErp>(HttpMethod.Get,
            "cotizaciones?q=" + Uri.EscapeDataString(texto.Trim()), null, autenticado: true, ct);

    /// <summary>
    /// `ruta` is appended as-is after `inventario/`, so it can carry its own subpath and query
    /// string. The reply stays an untyped `JsonElement`; `MuebleriaAsync` does the same under
    /// `muebleria/`.
    /// </summary>
    public Task<JsonElement> InventarioAsync(HttpMethod metodo, string ruta, object? cuerpo = null,
        CancellationToken ct = default)
        => EnviarAsync<JsonElement>(metodo, "inventario/" + ruta, cuerpo, autenticado: true, ct);

    public Task<JsonElement> MuebleriaAsync(HttpMethod metodo, string ruta, object? cuerpo = null,
        CancellationToken ct = default)
        => EnviarAsync<JsonElement>(metodo, "muebleria/" + ruta, cuerpo, autenticado: true, ct);

    public Task<RespuestaEcf> EnviarEcfAsync(string xmlFirmado, CancellationToken ct = default)
        => EnviarAsync<RespuestaEcf>(HttpMethod.Post, "ecf", new { xml = xmlFirmado },
            autenticado: true, ct);

    private async Task<T> EnviarAsync<T>(HttpMethod metodo, string ruta, object? cuerpo,
        bool autenticado, CancellationToken ct)
        => Leer<T>(await EnviarTextoAsync(metodo, ruta, cuerpo, autenticado, ct));

    private async Task<string> EnviarTextoAsync(HttpMethod metodo, string ruta, object? cuerpo,
        bool autenticado, CancellationToken ct)
    {
        // Headers are set on each request message rather than on the shared client, so no state
        // leaks between requests.
        using var req = new HttpRequestMessage(metodo, new Uri(_base, ruta));
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        req.Headers.Add(HeaderHardware, _hardwareUuid);
        req.Headers.Add(HeaderVersion, _versionApp);
        if (!string.IsNullOrEmpty(VersionFirmador)) req.Headers.Add(HeaderSigner, VersionFirmador);
        if (autenticado)
        {
            // Without a token the call fails locally with 401 `SIN_VINCULAR`, and the server is
            // never contacted.
            if (string.IsNullOrEmpty(Token))
                throw new BrariVikApiException(401, "SIN_VINCULAR", "Esta caja no está vinculada.");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        // GET calls pass a null body, so they carry no content.
        if (cuerpo is not null)
            req.Content = JsonContent.Create(cuerpo, options: BrariVikJson.Opciones);

        HttpResponseMessage resp;
        try
        {
            // `ResponseContentRead` buffers the whole body before returning, so the later read
            // does not wait on the network.
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        }
        catch (HttpRequestException e)
        {
            // The inner exception's type and message are appended only when its message differs
            // from the outer one, which avoids repeating the same text.
            var det = e.InnerException is not null && e.InnerException.Message != e.Message
                ? $" ({e.InnerException.GetType().Name}: {e.InnerException.Message})" : "";
            throw new BrariVikApiException(0, "SIN_CONEXION", "No hay conexión con el servidor: " + e.Message + det, e);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            // When the caller's token is not cancelled, a cancellation here comes from the
            // client's own timeout. A cancellation the caller asked for is not caught and
            // propagates unchanged.
            throw new BrariVikApiException(0, "TIEMPO_AGOTADO", "El servidor no respondió a tiempo.", e);
        }

        using (resp)
        {
            var texto = await resp.Content.ReadAsStringAsync(ct);
            // The body is read before the status check, so error replies are still available to
            // `ErrorDesde`.
            if (resp.IsSuccessStatusCode) return texto;
            throw ErrorDesde((int)resp.StatusCode, texto);
        }
    }

    private static T Leer<T>(string json)
    {
        try
        {
            // A body of JSON `null` deserializes to null and becomes `RESPUESTA_VACIA`. That
            // exception is not a `JsonException`, so the catch below does not rewrap it.
            return JsonSerializer.Deserialize<T>(json, BrariVikJson.Opciones)
                ?? throw new BrariVikApiException(BrariVikApiException.RespuestaIlegible, "RESPUESTA_VACIA",
                    "El servidor respondió vacío.");
        }
        catch (JsonException e)
        {
            // An empty or malformed body throws `JsonException`; `e.Path` points to where parsing
            // failed.
            throw new BrariVikApiException(BrariVikApiException.RespuestaIlegible, "RESPUESTA_INVALIDA",
                "Respuesta inesperada del servidor (" + e.Path + "): " + e.Message, e);
        }
    }

    internal static BrariVikApiException ErrorDesde(int status, string texto)
    {
        // Starts from defaults chosen by status: 503 gives `HTTP_503` with the server-error
        // message, and 404 falls through to the generic rejection.
        var codigo = $"HTTP_{status}";
        var mensaje = status switch
        {
            401 => "La caja no está autorizada. Vincúlela de nuevo.",
            429 => "Demasiadas peticiones; se reintentará.",
            >= 500 => "Error en el servidor.",
            _ => "El servidor rechazó la petición.",
        };

        try
        {
            // A non-JSON or empty body makes `Parse` throw, which leaves the status defaults in
            // place.
            using var doc = JsonDocument.Parse(texto);
            if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
            {
                // A JSON null for `codigo` or `mensaje` keeps the default value.
                if (err.TryGetProperty("codigo", out var c)) codigo = c.GetString() ?? codigo;
                if (err.TryGetProperty("mensaje", out var m)) mensaje = m.GetString() ?? mensaje;
            }
            else if (doc.RootElement.TryGetProperty("errors", out var errores)
                && errores.ValueKind == JsonValueKind.Object)
            {
                // Validation messages are flattened in order:
                // `{"errors":{"nombre":["a"],"email":["b","c"]}}` gives the code `VALIDACION` and
                // the message `"a b c"`.
                codigo = "VALIDACION";
                mensaje = string.Join(" ", errores.EnumerateObject()
                    .SelectMany(p => p.Value.EnumerateArray().Select(v => v.GetString())));
            }
            else if (doc.RootElement.TryGetProperty("message", out var mensajeJson) && status != 401)
            {
                // This applies only when the body has neither `error` nor `errors`, and never for
                // 401, so unauthorized replies keep the re-pairing message.
                mensaje = mensajeJson.GetString() ?? mensaje;
            }
        }
        catch (JsonException) { /* cuerpo no-JSON: se queda el mensaje por estado */ }

        // Carries the real HTTP status, unlike the transport errors built with 0.
        return new BrariVikApiException(status, codigo, mensaje);
    }
}
