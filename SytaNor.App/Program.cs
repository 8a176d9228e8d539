using SytaNor.Core.Abstracciones;
using SytaNor.Core.Firma;
using SytaNor.Core.Ventas;
using SytaNor.Datos;
using SytaNor.Impresion;
using SytaNor.Windows;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;

namespace SytaNor.App;

static class Program
{
    // Si K-POS ya está abierto en este equipo, el segundo lanzamiento avisa y cierra.
    private static readonly Mutex UnaInstancia = new(true, @"Local\K-POS.UnaInstancia");

    [STAThread]
    static void Main()
    {
        Instalacion.Iniciar();
        // The second launch returns here, before the try, so the finally that releases the mutex
        // only runs in a process that got ownership. Instalacion.Iniciar above still runs on every
        // launch, including one that then closes.
        if (!UnaInstancia.WaitOne(TimeSpan.Zero, exitContext: true))
        {
            MessageBox.Show("K-POS ya está abierto en este equipo.",
                "K-POS", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ApplicationConfiguration.Initialize();
        // Un fallo en un manejador de UI no debe acabar con la caja
        // en medio de una venta; sí en hilos de fondo, donde ya es irrecuperable.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // ThreadException only fires because CatchException was set above. That mode must be set
        // before any control is created.
        System.Windows.Forms.Application.ThreadException +=
            (_, e) => Registro.Error("UI", e.Exception);
        // This handler only logs; the process still terminates afterwards.
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => Registro.Error("Proceso", e.ExceptionObject as Exception);
        try
        {
            var ventana = new VentanaPrincipal(Composicion.Crear());
            try
            {
                System.Windows.Forms.Application.Run(ventana);
            }
            finally
            {
                // App is disposed even if Run throws. If Crear throws, there is no window and
                // nothing to dispose here.
                ventana.App.Dispose();
            }
        }
        catch (Exception e)
        {
            Registro.Error("Inicio", e);
            MessageBox.Show("K-POS no pudo iniciar:\n\n" + e.Message, "K-POS",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UnaInstancia.ReleaseMutex();
        }
    }
}

sealed class Composicion : IDisposable
{
    public static string Carpeta { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "K-POS");

    public int Perfil { get; init; } = 1;

    public static string Version => typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public required BaseLocal Base { get; init; }
    public required Core.Servicios.ServicioCaja Caja { get; init; }
    public required ServicioImpresion Impresion { get; init; }
    public required HttpClient Http { get; init; }
    public required IFirmador Firmador { get; init; }
    public required ServicioVenta Ventas { get; init; }
    public required ServicioDevolucion Devoluciones { get; init; }
    public required Core.Clientes.ServicioClientes Clientes { get; init; }

    public static Composicion Crear()
    {
        Directory.CreateDirectory(Carpeta);
        var http = CrearHttp();
        // Each profile gets its own subfolder and database. Logs and logos stay in the shared
        // root, so all profiles use the same ones.
        int perfil = PerfilesCaja.Activo(Carpeta);
        string dataPerfil = PerfilesCaja.Carpeta(Carpeta, perfil);
        Directory.CreateDirectory(dataPerfil);
        var db = new BaseLocal(Path.Combine(dataPerfil, "sytanor.db"));
        // La llave de la caja depende del perfil: el perfil 2 usa la suya propia,
        // los demás comparten la llave base.
        // Fuera de Windows no hay WMI ni CNG: sus sustitutos de stubs/ (llave en archivo en la raíz).
        bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        ILlaveCaja Llave(string nombre) => windows ? new LlaveCajaCng(nombre) : new LlaveCajaArchivo(Carpeta, nombre);
        var caja = new Core.Servicios.ServicioCaja(db, new IdentidadPerfil(windows ? new IdentidadEquipoWindows() : new IdentidadEquipoLinux(), perfil),
            perfil == 2 ? Llave("K-POS.Caja.v1.c2") : Llave("K-POS.Caja.v1"),
            new ProtectorDpapi(), _ => http, Version)
        {
            Subida = new SytaNor.Core.Sincronizacion.SubidaVentas(db),
            // Por caja: estas claves son del equipo y no se copian entre PCs.
            ClavesDelEquipo = ["impresora_ticket", "impresora_matricial",
                "pantalla_completa", "actualizaciones_url", "gaveta_activa", "gaveta_pin", "impresion_intensidad"]
        };
        // Config is a delegate, so printer settings are read from the database each time it is
        // invoked. Values saved by guardarImpresoras apply without a restart.
        var impresion = new ServicioImpresion(Path.Combine(Carpeta, "logos"), http)
        {
            Config = () => new ConfigImpresoras(
                db.LeerConfig("impresora_ticket"), db.LeerConfig("impresora_matricial"),
                SytaNor.Impresion.IntensidadImpresion.Leer(db.LeerConfig("impresion_intensidad")))
        };
        var firmador = CrearFirmador();
        var ventas = new ServicioVenta(db, db, firmador, caja.AbrirCertificado)
        {
            Api = caja.ApiEnLinea
        };
        var devoluciones = new ServicioDevolucion(ventas, db, firmador, caja.ApiEnLinea);
        var clientes = new Core.Clientes.ServicioClientes(db) { Api = caja.ApiEnLinea };
        return new Composicion
        {
            Base = db, Caja = caja, Impresion = impresion, Http = http, Firmador = firmador,
            Ventas = ventas, Devoluciones = devoluciones, Clientes = clientes, Perfil = perfil
        };
    }

    // En x86 o con SYTANOR_FIRMA=nativo se firma en proceso; si no, con el firmador
    // externo: el ejecutable incluido o, si falta, el script con Node.
    private static IFirmador CrearFirmador()
    {
        if (RuntimeInformation.ProcessArchitecture == Architecture.X86 ||
            string.Equals(Environment.GetEnvironmentVariable("SYTANOR_FIRMA"), "nativo",
                StringComparison.OrdinalIgnoreCase))
        {
            return new FirmadorNativo();
        }
        string dir = Path.Combine(AppContext.BaseDirectory, "firmador");
        string signer = Path.Combine(dir, "sytanor-signer.exe");
        if (File.Exists(signer))
            return new FirmadorProceso(signer);
        // Quotes are trimmed from PATH entries such as "C:\Program Files\nodejs". If no entry has
        // node.exe, the bare name is passed on and process start resolves it.
        string? node = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => Path.Combine(p.Trim('"'), "node.exe")).FirstOrDefault(File.Exists)
            ?? "node.exe";
        return new FirmadorProceso(node, Path.Combine(dir, "sytanor-signer.cjs"));
    }

    // Los dominios de desarrollo (.test, .local, localhost) usan certificados
    // autofirmados: solo para ellos se acepta un certificado no válido.
    private static HttpClient CrearHttp()
    {
        return new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            ServerCertificateCustomValidationCallback = (req, _, _, errores) =>
                errores == System.Net.Security.SslPolicyErrors.None ||
                EsDominioDesarrollo(req.RequestUri?.Host ?? "")
        })
        { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>
    /// Only exact suffixes match. "caja.test" and "srv.local" count, and so does "localhost", but
    /// "localtest" and "api.localhost" do not.
    /// </summary>
    internal static bool EsDominioDesarrollo(string host) =>
        host.EndsWith(".test", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ||
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase);

    // Si cambió la serie del certificado, el firmador suelta el anterior.
    public void TrasSincronizar(Core.Servicios.EstadoCaja e)
    {
        // El logo de la empresa se trae ya, para que el ticket no espere la red al imprimir.
        if (e.Vinculada)
            try { _ = Impresion.PrecargarLogoAsync(Ventas.Config().Empresa?.LogoUrl ?? ""); }
            catch (VentaException) { /* sin bootstrap todavía */ }
        // _serieCertificado starts null, so nothing is released while there has never been a
        // certificate. The first sync that brings serial "A" releases once. A later "A" does
        // nothing, and "B" or null releases again.
        string? serie = e.Certificado?.Serial;
        if (serie == _serieCertificado) return;
        switch (Firmador)
        {
            case FirmadorProceso fp: fp.OlvidarCertificado(); break;
            case FirmadorNativo fn: fn.Descargar(); break;
        }
        _serieCertificado = serie;
    }
    string? _serieCertificado;

    public void Dispose()
    {
        (Firmador as IDisposable)?.Dispose();
        Impresion.Dispose();
        Http.Dispose();
    }
}

// Registro mínimo: queda en disco del equipo, nunca se envía por red.
static class Registro
{
    public static void Info(string origen, string mensaje) => Escribir("INFO", origen, mensaje);

    public static void Error(string origen, Exception? e) =>
        Escribir("ERROR", origen, e?.ToString() ?? "(sin detalle)");

    private static readonly object Bloqueo = new();

    private static void Escribir(string nivel, string origen, string texto)
    {
        try
        {
            string carpeta = Path.Combine(Composicion.Carpeta, "logs");
            Directory.CreateDirectory(carpeta);
            lock (Bloqueo)
            {
                // File name and timestamp both use local time, giving one file per local day, such
                // as sytanor-2024-05-01.log. The lock keeps lines from UI and background threads from
                // interleaving.
                File.AppendAllText(Path.Combine(carpeta, $"sytanor-{DateTime.Now:yyyy-MM-dd}.log"),
                   $"{DateTime.Now:HH:mm:ss} [{nivel}] {origen}: {texto}{Environment.NewLine}");
            }
        }
        catch { /* un registro que no escribe no debe tumbar nada */ }
    }
}

// Puente con la página web: recibe las acciones del JS y responde por
// mensajes del WebView2.
sealed class PuenteWeb
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null properties are omitted
    /// from every message sent.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    private readonly CoreWebView2 web;
    private readonly Composicion app;
    private readonly Control ui;
    private readonly ControladorPos _pos;

    // La báscula es estática: un puente nuevo dejaría colgado el evento del
    // anterior (avisaría dos veces). Un solo receptor vivo, el del último puente.
    static Action<string>? _escaneo;

    public PuenteWeb(CoreWebView2 web, Composicion app, Control ui)
    {
        this.web = web; this.app = app; this.ui = ui;
        _pos = new ControladorPos(app);
        // The handler from the previous bridge is removed first, so a reload does not report each
        // scan twice.
        if (_escaneo is not null) BalanzaWindows.Escaneo -= _escaneo;
        _escaneo = cod => Emitir("escaneo", cod);
        BalanzaWindows.Escaneo += _escaneo;
        BalanzaWindows.Configurar(ConfigBalanzaCaja.Leer(app.Base.LeerConfig("balanza_caja")));
    }

    public async Task RecibirAsync(CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any other origin are dropped without a reply, so the caller gets neither
        // ok nor error.
        if (!e.Source.StartsWith("https://sytanor.app/", StringComparison.Ordinal))
            return;
        string? id = null;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var m = doc.RootElement;
            // If "id" or "accion" is missing, GetProperty throws KeyNotFoundException. The reply
            // then carries a null id and the generic ERROR code.
            id = m.GetProperty("id").GetString();
            string accion = m.GetProperty("accion").GetString() ?? "";
            // Cloned so the element does not depend on doc's lifetime. When "datos" is absent, the
            // default element is Undefined, so Campo returns "" and Marca returns false.
            var datos = m.TryGetProperty("datos", out var d) ? d.Clone() : default;
            object? resultado = await EjecutarAsync(accion, datos);
            Enviar(new { id, ok = true, datos = resultado });
        }
        catch (Exception ex)
        {
            // Arms are tried in order and the first matching type wins. A custom exception
            // deriving from ArgumentException or InvalidOperationException must stay above those
            // arms. ArgumentNullException maps to DATOS_INVALIDOS and ObjectDisposedException to
            // OPERACION_INVALIDA.
            var (codigo, mensaje) = ex switch
            {
                Core.Api.BrariVikApiException k => (k.Codigo, k.Message),
                SinComprobantesException k => ("SIN_COMPROBANTES", k.Message),
                Core.Servicios.PendientesSinSubirException k => ("PENDIENTES_SIN_SUBIR", k.Message),
                RequiereSupervisorException k => ("REQUIERE_SUPERVISOR", k.Message),
                VentaException k => ("VENTA", k.Message),
                ArgumentException k => ("DATOS_INVALIDOS", k.Message),
                InvalidOperationException k => ("OPERACION_INVALIDA", k.Message),
                _ => ("ERROR", "Ocurrió un error inesperado. Revise el registro de K-POS.")
            };
            // Lo inesperado deja rastro: sin el registro, un fallo de la POS solo
            // existiría en la memoria de quien miró la pantalla.
            if (codigo == "ERROR") Registro.Error("Puente", ex);
            // "accion" is set only for RequiereSupervisorException. Otherwise it is null and left
            // out by WhenWritingNull.
            Enviar(new { id, ok = false, error = new { codigo, mensaje, accion = (ex as RequiereSupervisorException)?.Accion } });
        }
    }

    private async Task<object?> EjecutarAsync(string accion, JsonElement d)
    {
        // A JSON null yields "". A number or boolean makes GetString throw
        // InvalidOperationException, which is reported as OPERACION_INVALIDA.
        string Campo(string n) => d.ValueKind == JsonValueKind.Object &&
            d.TryGetProperty(n, out var v) ? v.GetString() ?? "" : "";
        bool Marca(string n) => d.ValueKind == JsonValueKind.Object &&
            d.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

        switch (accion)
        {
            case "estado":
                return Estado();
            case "actualizacion":
                return Ventana().Actualizador.Estado();
            case "buscarActualizacion":
                // Con "url" la dirección queda guardada en la caja; sin ella se usa la guardada.
                if (NuloSiVacio(Campo("url")) is { } url) app.Base.GuardarConfig("actualizaciones_url", url);
                return await Ventana().Actualizador.BuscarAsync();
            case "aplicarActualizacion":
                Ventana().Actualizador.AplicarYReiniciar();
                return true;
            case "iniciarConWindows":
                // Unlike Marca, this needs datos to be an object and "si" to be a JSON boolean;
                // anything else throws.
                Instalacion.IniciarConWindows(d.TryGetProperty("si", out var si) && si.GetBoolean());
                return Ventana().Actualizador.Estado();
            case "ventana":
                {
                    if (ui is not VentanaPrincipal vp) throw new InvalidOperationException("Sin ventana.");
                    string op = Campo("op");
                    // An empty op returns the window state without changing it.
                    return op is not "" ? vp.Ventana(op) : vp.EstadoVentana();
                }
            // Tras vincular, la sincronización sigue en segundo plano y avisa
            // del progreso y del estado por eventos.
            case "vincular":
                await app.Caja.VincularAsync(Campo("servidor"), Campo("codigo"),
                    CancellationToken.None, Marca("forzar"));
                Registro.Info("Vinculación", "Caja vinculada a " + Campo("servidor"));
                // The reply to "vincular" is the state right after linking, before sync finishes.
                // This Progress is built inside Task.Run with no synchronization context, so its
                // callbacks run on pool threads and rely on Enviar to marshal. The final state
                // arrives later as an "estado" event.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var est = await app.Caja.SincronizarAsync(
                            new Progress<string>(p => Emitir("progreso", p)));
                        app.TrasSincronizar(est);
                        EmitirEstado(est);
                    }
                    // A failure is logged and the page still gets the final state.
                    catch (Exception e)
                    {
                        Registro.Error("Sincronización", e);
                        EmitirEstado(app.Caja.Estado());
                    }
                });
                return Estado();
            case "sincronizar":
                {
                    var est = await app.Caja.SincronizarAsync(
                        new Progress<string>(p => Emitir("progreso", p)));
                    app.TrasSincronizar(est);
                    return Envolver(est);
                }
            case "desvincular":
                // Solo local: los datos de la empresa se borran y queda un respaldo.
                app.Caja.DesvincularLocal(Marca("forzar"));
                Registro.Info("Vinculación", "Caja desvinculada localmente (datos de la empresa borrados; respaldo en " +
                    Path.Combine(Composicion.Carpeta, "respaldos") + ")");
                return Estado();
            case "impresoras":
                return new
                {
                    disponibles = SytaNor.Impresion.ServicioImpresion.Impresoras(),
                    ticket = app.Base.LeerConfig("impresora_ticket"),
                    descCompleta = app.Base.LeerConfig("ticket_desc_completa") == "1",
                    precioItbis = app.Base.LeerConfig("ticket_precio_itbis") == "1",
                    matricial = app.Base.LeerConfig("impresora_matricial"),
                    intensidad = app.Base.LeerConfig("impresion_intensidad") ?? "normal"
                };
            case "guardarImpresoras":
                app.Base.GuardarConfig(new Dictionary<string, string?>
                {
                    ["impresora_ticket"] = NuloSiVacio(Campo("ticket")),
                    ["ticket_desc_completa"] = Marca("descCompleta") ? "1" : null,
                    ["ticket_precio_itbis"] = Marca("precioItbis") ? "1" : null,
                    ["impresora_matricial"] = NuloSiVacio(Campo("matricial")),
                    ["impresion_intensidad"] = Campo("intensidad") is "oscura" or "muy_oscura"
                        ? Campo("intensidad") : null
                });
                return true;
            case "balanzaCaja":
                return new
                {
                    config = BalanzaWindows.Config,
                    activa = BalanzaWindows.Config.Activa,
                    lista = BalanzaWindows.Lista,
                    error = BalanzaWindows.Error,
                    puertos = BalanzaWindows.Puertos(),
                    opos = BalanzaWindows.NombresOpos(),
                    escaneresOpos = BalanzaWindows.EscaneresOpos()
                };
            case "guardarBalanzaCaja":
                // El JS manda el objeto completo: el formulario es la verdad.
                var conf = JsonSerializer.Deserialize<ConfigBalanzaCaja>(d, Json)
                    ?? ConfigBalanzaCaja.Apagada;
                // OPOS device names keep their case. Serial ports are normalized, so " com3 "
                // becomes "COM3".
                conf = conf with { Puerto = conf.Protocolo == "opos"
                    ? conf.Puerto.Trim() : conf.Puerto.Trim().ToUpperInvariant() };
                if (conf.Error() is { } falta) throw new ArgumentException(falta);
                // An inactive scale is stored as null, but Configurar still receives conf so the
                // running scale is switched off.
                app.Base.GuardarConfig("balanza_caja", conf.Activa ? conf.Guardar() : null);
                BalanzaWindows.Configurar(conf);
                // Si la báscula no quedó lista, el error sale; si quedó lista con
                // un error, vuelve como aviso.
                if (BalanzaWindows.Error is { } fallo && !BalanzaWindows.Lista)
                    throw new InvalidOperationException(fallo);
                return BalanzaWindows.Error is { } sinLib ? new { aviso = sinLib } : true;
            case "leerPeso":
                return await BalanzaWindows.LeerPesoAsync();
            case "recibidoBalanza":
                return BalanzaWindows.Recibido();
            case "gaveta":
                // A missing gaveta_activa key counts as active; only "0" turns the drawer off. Any
                // pin value other than "1" means 0.
                return new { activa = app.Base.LeerConfig("gaveta_activa") != "0", pin = app.Base.LeerConfig("gaveta_pin") == "1" ? 1 : 0 };
            case "guardarGaveta":
                app.Base.GuardarConfig(new Dictionary<string, string?>
                {
                    ["gaveta_activa"] = Marca("activa") ? "1" : "0",
                    ["gaveta_pin"] = Campo("pin") == "1" ? "1" : "0"
                });
                return true;
            case "probarGaveta":
                // Abre físicamente como cualquier venta, con la impresora configurada y el pin pedido.
                await Gaveta.AbrirAsync(app.Base.LeerConfig("impresora_ticket") ?? "", Campo("pin") == "1" ? 1 : 0);
                return true;
            case "imprimirPrueba":
                {
                    string imp = Campo("impresora");
                    if (imp == "") throw new ArgumentException("Seleccione una impresora.");
                    var est = app.Caja.Estado();
                    await app.Impresion.ImprimirPruebaAsync(imp, "PRUEBA DE IMPRESION",
                        (est.Empresa ?? "K-POS") + " - " + (est.Caja ?? "sin caja"));
                    return true;
                }
            default:
                // Operaciones del mostrador: las atiende ControladorPos, que rechaza las desconocidas.
                return await _pos.EjecutarAsync(accion, d);
        }
    }

    private object Estado() => Envolver(app.Caja.Estado());
    private VentanaPrincipal Ventana() => ui as VentanaPrincipal ?? throw new InvalidOperationException("Sin ventana.");
    private static object Envolver(Core.Servicios.EstadoCaja e) => new { app = Composicion.Version, caja = e };

    // Para un cambio que ocurrió en segundo plano.
    public void EmitirEstado(Core.Servicios.EstadoCaja e) => Emitir("estado", Envolver(e));

    static string? NuloSiVacio(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    public void Emitir(string evento, object datos) => Enviar(new { evento, datos });

    private void Enviar(object mensaje)
    {
        string json = JsonSerializer.Serialize(mensaje, Json);
        // Las respuestas del trabajo en segundo plano pueden llegar tarde; con la
        // ventana cerrada el WebView2 ya no puede recibir.
        if (ui.IsDisposed) return;
        // BeginInvoke only queues the post, and the window can close before it runs, so IsDisposed
        // is checked again inside. This lets progress callbacks from thread-pool threads reach the
        // WebView2 safely.
        if (ui.InvokeRequired) ui.BeginInvoke(() => { if (!ui.IsDisposed) web.PostWebMessageAsJson(json); });
        else web.PostWebMessageAsJson(json);
    }
}
