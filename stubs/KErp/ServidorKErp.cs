// Stands in for the K-ERP server (the cloud ERP the till links to), which can't be had here: an
// HttpListener on 127.0.0.1 that serves the /api/pos/ routes the till's BrariVikCliente calls and
// works on its own state, seeded from one data file (datos.json). Routes live in the other
// ServidorKErp.*.cs files: a method marked [Ruta] in any of them is served, nothing else to register.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SytaNor.KErp;

/// <summary>Rechazo que se responde como <c>{"error":{"codigo","mensaje"}}</c> con su estado HTTP.</summary>
public sealed class ErrorKErp(int status, string codigo, string mensaje) : Exception(mensaje)
{
    public int Status { get; } = status;
    public string Codigo { get; } = codigo;
}

/// <summary>Respuesta que no es JSON: los bytes tal cual con su tipo de contenido.</summary>
public sealed record Archivo(byte[] Bytes, string Tipo);

/// <summary>
/// Marca un método <c>object M(Peticion p)</c> de <see cref="ServidorKErp"/> como ruta. El patrón es
/// relativo a <c>/api/pos/</c> salvo que empiece con "/"; <c>{nombre}</c> toma un segmento.
/// Sin <see cref="Publica"/> la ruta exige el token del equipo.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class RutaAttribute(string metodo, string patron) : Attribute
{
    public string Metodo { get; } = metodo;
    public string Patron { get; } = patron;
    public bool Publica { get; set; }
}

/// <summary>Una petición ya ruteada: segmentos tomados, query, cuerpo JSON y el equipo autenticado.</summary>
public sealed class Peticion
{
    public required Dictionary<string, string> Ruta { get; init; }
    public required NameValueCollection Query { get; init; }
    public required JsonNode? Cuerpo { get; init; }
    public required string? Hardware { get; init; }
    public Dispositivo Dispositivo { get; set; } = null!;
}

public sealed partial class ServidorKErp : IDisposable
{
    static readonly JsonSerializerOptions Salida = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
    static readonly JsonDocumentOptions Lectura = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    readonly JsonObject _datos;
    readonly string? _archivoEstado;
    readonly object _cerrojo = new();
    readonly List<(RutaAttribute Ruta, string[] Segmentos, Func<Peticion, object> Atender)> _rutas = [];
    readonly Dictionary<long, string> _codigos = [];
    readonly List<object> _usuarios;
    HttpListener? _http;

    /// <summary>Todo lo que el servidor recuerda; se guarda en el archivo de estado si se dio uno.</summary>
    public EstadoKErp Estado { get; }
    /// <summary>Raíz del servidor, p. ej. <c>http://127.0.0.1:8765/</c>; vacía antes de Iniciar.</summary>
    public string Direccion { get; private set; } = "";
    /// <summary>Código de emparejamiento por id de caja (se generan al arrancar).</summary>
    public IReadOnlyDictionary<long, string> Codigos => _codigos;
    /// <summary>El código que empareja un equipo con la primera caja de los datos.</summary>
    public string CodigoEmparejamiento => _codigos.Values.First();
    /// <summary>El archivo de datos junto al ejecutable.</summary>
    public static string DatosPorDefecto => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KErp.datos.json");

    public ServidorKErp(string archivoDatos, string? archivoEstado = null)
        : this(JsonNode.Parse(File.ReadAllText(archivoDatos), null, Lectura)!.AsObject(), archivoEstado) { }

    public ServidorKErp(JsonObject datos, string? archivoEstado = null)
    {
        _datos = datos;
        _archivoEstado = archivoEstado;
        Estado = archivoEstado is not null && File.Exists(archivoEstado)
            ? JsonSerializer.Deserialize<EstadoKErp>(File.ReadAllText(archivoEstado))!
            : new EstadoKErp();
        if (Estado.Version == 0)
        {
            foreach (var x in Lista("productos")) Publicar("productos", Lng(x["id"]), x.DeepClone());
            foreach (var x in Lista("clientes")) Publicar("clientes", Lng(x["id"]), x.DeepClone());
            foreach (var x in Lista("stock")) Publicar("stock", Lng(x["producto_id"]), x.DeepClone());
        }
        foreach (var c in Lista("cajas")) _codigos[Lng(c["id"])] = Convert.ToHexString(Azar(3));
        // El PIN nunca sale: la caja recibe su hash bcrypt, que es lo que verifica.
        _usuarios = Lista("usuarios").Select(u => (object)new
        {
            id = Lng(u["id"]), name = Txt(u["name"]), pin_hash = BCrypt.Net.BCrypt.HashPassword(Txt(u["pin"]), 10),
            supervisor = Bool(u["supervisor"]), permisos = u["permisos"],
        }).ToList();
        foreach (var m in typeof(ServidorKErp).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            foreach (var r in m.GetCustomAttributes<RutaAttribute>())
                _rutas.Add((r, Segmentos(r.Patron.StartsWith("/") ? r.Patron : "/api/pos/" + r.Patron),
                    (Func<Peticion, object>)m.CreateDelegate(typeof(Func<Peticion, object>), this)));
    }

    /// <summary>Escucha en <c>http://127.0.0.1:puerto/</c>; con 0 toma un puerto libre.</summary>
    public void Iniciar(int puerto = 0)
    {
        if (puerto == 0)
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            puerto = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
        }
        Direccion = $"http://127.0.0.1:{puerto}/";
        var http = _http = new HttpListener();
        http.Prefixes.Add(Direccion);
        http.Start();
        Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Atender(ctx));
            }
        });
    }

    public void Detener()
    {
        _http?.Close();
        _http = null;
    }

    public void Dispose() => Detener();

    void Atender(HttpListenerContext ctx)
    {
        int status = 200;
        object cuerpo;
        try { cuerpo = Despachar(ctx.Request); }
        catch (ErrorKErp e) { (status, cuerpo) = (e.Status, Error(e.Codigo, e.Message)); }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException or OverflowException)
        { (status, cuerpo) = (400, Error("DATOS_INVALIDOS", e.Message)); }
        catch (Exception e) { (status, cuerpo) = (500, Error("ERROR_INTERNO", e.Message)); }
        try
        {
            // Una ruta que da bytes (un archivo) los manda tal cual; lo demás sale como JSON.
            var bytes = (cuerpo as Archivo)?.Bytes ?? cuerpo as byte[] ?? Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cuerpo, Salida));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = (cuerpo as Archivo)?.Tipo
                ?? (cuerpo is byte[] ? "application/octet-stream" : "application/json; charset=utf-8");
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch (Exception) { /* el cliente se fue */ }
    }

    static object Error(string codigo, string mensaje) => new { error = new { codigo, mensaje } };

    object Despachar(HttpListenerRequest req)
    {
        var segs = Segmentos(req.Url!.AbsolutePath);
        var posibles = _rutas.Where(r => Tomar(r.Segmentos, segs) is not null)
            .OrderByDescending(r => r.Segmentos.Count(s => !s.StartsWith("{"))).ToList();
        if (posibles.Count == 0) throw new ErrorKErp(404, "RUTA_DESCONOCIDA", "Ruta desconocida: " + req.Url.AbsolutePath);
        var ruta = posibles.FirstOrDefault(r => r.Ruta.Metodo == req.HttpMethod);
        if (ruta.Atender is null) throw new ErrorKErp(405, "METODO_NO_PERMITIDO", req.HttpMethod + " no se admite aquí.");

        string texto;
        using (var lector = new StreamReader(req.InputStream, Encoding.UTF8)) texto = lector.ReadToEnd();
        var p = new Peticion
        {
            Ruta = Tomar(ruta.Segmentos, segs)!, Query = req.QueryString, Hardware = req.Headers["X-SYTANOR-Hardware"],
            Cuerpo = string.IsNullOrWhiteSpace(texto) ? null : JsonNode.Parse(texto),
        };
        lock (_cerrojo)
        {
            if (!ruta.Ruta.Publica)
            {
                var auth = req.Headers["Authorization"] ?? "";
                var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
                // El token vale solo desde el equipo con el que se emparejó.
                if (!Estado.Dispositivos.TryGetValue(token, out var d) || d.Hardware != p.Hardware)
                    throw new ErrorKErp(401, "NO_AUTORIZADO", "La caja no está autorizada. Vincúlela de nuevo.");
                p.Dispositivo = d;
            }
            var respuesta = ruta.Atender(p);
            if (req.HttpMethod != "GET") Guardar();
            return respuesta;
        }
    }

    static string[] Segmentos(string ruta) =>
        ruta.Split(['/'], StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();

    static Dictionary<string, string>? Tomar(string[] patron, string[] segs)
    {
        if (patron.Length != segs.Length) return null;
        var valores = new Dictionary<string, string>();
        for (int i = 0; i < patron.Length; i++)
            if (patron[i].StartsWith("{")) valores[patron[i].Trim('{', '}')] = segs[i];
            else if (patron[i] != segs[i]) return null;
        return valores;
    }

    void Guardar()
    {
        if (_archivoEstado is not null) File.WriteAllText(_archivoEstado, JsonSerializer.Serialize(Estado));
    }

    // ---- Catálogo versionado: cada alta o cambio toma la versión siguiente, que es el cursor que la entrega.

    public void Publicar(string recurso, long id, JsonNode item)
    {
        if (!Estado.Catalogo.TryGetValue(recurso, out var r)) Estado.Catalogo[recurso] = r = [];
        r[id.ToString(CultureInfo.InvariantCulture)] = new Entrada { Version = ++Estado.Version, Item = item };
    }

    /// <summary>Quita un producto o cliente y lo anuncia en <c>bajas</c>.</summary>
    public void DarDeBaja(string recurso, long id)
    {
        if (Estado.Catalogo.TryGetValue(recurso, out var r) && r.Remove(id.ToString(CultureInfo.InvariantCulture)))
            Publicar("bajas", Estado.Version + 1, new JsonObject { ["recurso"] = recurso, ["id"] = id });
    }

    public IEnumerable<JsonNode> Registros(string recurso) =>
        Estado.Catalogo.TryGetValue(recurso, out var r) ? r.Values.Select(e => e.Item) : [];

    public JsonNode? Registro(string recurso, long id) =>
        Estado.Catalogo.TryGetValue(recurso, out var r) && r.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out var e) ? e.Item : null;

    /// <summary>Documentos recibidos de las cajas por tipo ("ventas", "turnos", ...) y uuid.</summary>
    public Dictionary<string, Documento> Documentos(string tipo) =>
        Estado.Documentos.TryGetValue(tipo, out var d) ? d : Estado.Documentos[tipo] = [];

    // ---- Datos y ayudas de lectura.

    IEnumerable<JsonObject> Lista(string seccion) => (_datos[seccion] as JsonArray ?? []).OfType<JsonObject>();

    JsonObject Caja(long id) => Lista("cajas").First(c => Lng(c["id"]) == id);

    static DateTimeOffset Ahora() => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(-4));
    static string Hoy() => Ahora().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    static object Servidor() => new { hora = Ahora(), api = 1 };

    static readonly Org.BouncyCastle.Security.SecureRandom Aleatorio = new();
    static byte[] Azar(int n) { var b = new byte[n]; Aleatorio.NextBytes(b); return b; }

    static string? Txt(JsonNode? n) =>
        n is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;
    static decimal Dec(JsonNode? n) => n is null ? 0m
        : decimal.Parse(n.ToJsonString().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture);
    static long Lng(JsonNode? n) => (long)Dec(n);
    static long? LngN(JsonNode? n) => n is null ? null : Lng(n);
    static bool Bool(JsonNode? n) => n?.ToJsonString() is "true" or "1" or "\"true\"" or "\"1\"";

    // ---- Documentos y respuestas.

    static Documento Nuevo(Dispositivo d, JsonObject datos, JsonObject? resultado = null) => new()
    {
        Dispositivo = d.Uuid, CajaId = d.CajaId, Recibido = Ahora(), Datos = datos, Resultado = resultado ?? new JsonObject(),
    };

    static IEnumerable<JsonObject> Lineas(JsonObject doc) => (doc["lineas"] as JsonArray ?? []).OfType<JsonObject>();

    /// <summary>El número siguiente de un tipo de documento: prefijo-000001.</summary>
    string Numero(string tipo, string prefijo) => prefijo + "-" + (Documentos(tipo).Count + 1).ToString("D6", CultureInfo.InvariantCulture);

    static JsonObject Nodo(object o) => JsonSerializer.SerializeToNode(o, Salida)!.AsObject();

    static string Monto(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);
}

// ---- Estado (un POCO para poder guardarlo como JSON tal cual).

public sealed class EstadoKErp
{
    /// <summary>Última versión del catálogo (el cursor más alto repartido).</summary>
    public long Version { get; set; }
    /// <summary>Equipos emparejados por token.</summary>
    public Dictionary<string, Dispositivo> Dispositivos { get; set; } = [];
    public List<Prestamo> Prestamos { get; set; } = [];
    /// <summary>Recurso → id → registro con su versión.</summary>
    public Dictionary<string, Dictionary<string, Entrada>> Catalogo { get; set; } = [];
    /// <summary>Tipo → uuid → documento subido.</summary>
    public Dictionary<string, Dictionary<string, Documento>> Documentos { get; set; } = [];
    public CertificadoEmpresa? Certificado { get; set; }
}

public sealed class Dispositivo
{
    public string Uuid { get; set; } = "";
    public string Token { get; set; } = "";
    public string Hardware { get; set; } = "";
    public string? NombreEquipo { get; set; }
    public string? VersionApp { get; set; }
    public long CajaId { get; set; }
    public DateTimeOffset EmparejadoEn { get; set; }
    /// <summary>Huella de la llave para la que se selló el certificado y cuándo.</summary>
    public string? LlaveHuella { get; set; }
    public DateTimeOffset? CertificadoEntregadoEn { get; set; }
}

/// <summary>Bloque de NCF prestado a un equipo: Codigo "31" (serie E) o "B01"; vence "yyyy-MM-dd".</summary>
public sealed class Prestamo
{
    public string Uuid { get; set; } = "";
    public string Dispositivo { get; set; } = "";
    public string Codigo { get; set; } = "";
    public long Desde { get; set; }
    public long Hasta { get; set; }
    public long? ConsumidoHasta { get; set; }
    public string? Vence { get; set; }
}

public sealed class Entrada
{
    public long Version { get; set; }
    public JsonNode Item { get; set; } = null!;
}

public sealed class Documento
{
    public string Dispositivo { get; set; } = "";
    public long CajaId { get; set; }
    public DateTimeOffset Recibido { get; set; }
    /// <summary>Estado que el ERP lleva del documento (turnos: ABIERTO, CIERRE_SOLICITADO, CERRADO).</summary>
    public string? Estado { get; set; }
    public JsonObject Datos { get; set; } = null!;
    /// <summary>Lo que se le respondió a la caja; un reenvío recibe lo mismo.</summary>
    public JsonObject Resultado { get; set; } = null!;
}

public sealed class CertificadoEmpresa
{
    public string Id { get; set; } = "";
    public string Serial { get; set; } = "";
    public DateTimeOffset Vence { get; set; }
    public string P12 { get; set; } = "";
    public string Clave { get; set; } = "";
}
