using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;
using SytaNor.App;
using SytaNor.KErp;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SytaNor.Tests.App;

/// <summary>
/// La caja como la arma el programa (Composicion.Crear + PuenteWeb sobre el WebView2), con su
/// carpeta de datos en un temporal nuevo. Cada mensaje va por el puente y la respuesta se lee de lo
/// que el puente le publica a la página.
/// </summary>
sealed class CajaDePrueba : IDisposable
{
    [ModuleInitializer]
    internal static void CarpetaTemporal() => Environment.SetEnvironmentVariable("XDG_DATA_HOME",
        Path.Combine(Path.GetTempPath(), "kpos-pruebas-" + Guid.NewGuid().ToString("N")));

    /// <summary>El hilo de la interfaz, con su bucle de mensajes, como el del programa.</summary>
    static readonly Lazy<Control> Ui = new(() =>
    {
        Control? c = null;
        Exception? error = null;
        using var listo = new ManualResetEventSlim();
        var hilo = new Thread(() =>
        {
            try
            {
                c = new Control();
                c.CreateControl();
            }
            catch (Exception e)
            {
                error = e;
                return;
            }
            finally { listo.Set(); }
            System.Windows.Forms.Application.Run();
        }) { IsBackground = true };
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
        listo.Wait();
        if (error is not null) throw new InvalidOperationException("No se pudo abrir la ventana de las pruebas: " + error.GetBaseException().Message, error);
        return c!;
    });

    readonly StringWriter _salida = new();
    readonly TextWriter _publicado;
    readonly TextWriter _consola = Console.Out;
    WebView2 _web = null!;
    int _id;

    public Composicion App { get; private set; }
    public PuenteWeb Puente { get; private set; } = null!;
    /// <summary>El sustituto de K-ERP de esta caja, alojado en el proceso (null hasta vincular).</summary>
    public ServidorKErp? Erp { get; private set; }

    public CajaDePrueba()
    {
        SqliteConnection.ClearAllPools();
        // El logo o el registro de la caja anterior pueden llegar tarde, mientras se borra.
        for (int i = 0; Directory.Exists(Composicion.Carpeta); i++)
            try { Directory.Delete(Composicion.Carpeta, true); }
            catch (IOException) when (i < 50) { Thread.Sleep(100); }
        Console.SetOut(_publicado = TextWriter.Synchronized(_salida));
        App = Composicion.Crear();
        EnUi(() =>
        {
            _web = new WebView2();
            _web.CreateControl();
            _web.EnsureCoreWebView2Async().Wait();
            Puente = new PuenteWeb(_web.CoreWebView2, App, _web);
        });
    }

    /// <summary>Como VentanaPrincipal.CambiarDeCaja: una composición nueva y su puente en la misma vista.</summary>
    public void CambiarDeCaja()
    {
        var anterior = App;
        App = Composicion.Crear();
        anterior.Dispose();
        EnUi(() => Puente = new PuenteWeb(_web.CoreWebView2, App, _web));
    }

    static void EnUi(Action a) => Ui.Value.Invoke(a);

    /// <summary>Lo que la página recibió (respuestas y eventos), en orden.</summary>
    public List<JsonElement> Publicado() => Texto()
        .Split(['\n'], StringSplitOptions.RemoveEmptyEntries)
        .Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList();

    string Texto() { lock (_publicado) return _salida.ToString(); }

    /// <summary>El mensaje llega en el hilo de la interfaz, como el de la página.</summary>
    public Task EnviarCrudoAsync(string json, string origen = "https://sytanor.app/index.html")
    {
        Task t = null!;
        EnUi(() => t = Puente.RecibirAsync(new CoreWebView2WebMessageReceivedEventArgs(origen, json)));
        return t;
    }

    /// <summary>Manda una acción y devuelve su respuesta <c>{id, ok, datos|error}</c>.</summary>
    public async Task<JsonElement> EnviarAsync(string accion, object? datos = null)
    {
        var id = (++_id).ToString();
        await EnviarCrudoAsync(JsonSerializer.Serialize(new { id, accion, datos }));
        return Publicado().Last(m => m.TryGetProperty("id", out var i) && i.GetString() == id);
    }

    /// <summary>Los <c>datos</c> de una respuesta correcta; si vino un error, falla con su mensaje.</summary>
    public async Task<JsonElement> OkAsync(string accion, object? datos = null)
    {
        var r = await EnviarAsync(accion, datos);
        Assert.True(r.GetProperty("ok").GetBoolean(), accion + ": " + r);
        return r.TryGetProperty("datos", out var d) ? d : default;
    }

    /// <summary>
    /// Vincula la caja a un K-ERP nuevo como lo haría el cajero y espera el estado que la
    /// sincronización en segundo plano publica al terminar.
    /// </summary>
    public async Task<JsonElement> VincularAsync()
    {
        Erp = new ServidorKErp(ServidorKErp.DatosPorDefecto);
        Erp.Iniciar();
        await OkAsync("vincular", new { servidor = Erp.Direccion, codigo = Erp.CodigoEmparejamiento });
        return await EventoAsync("estado");
    }

    /// <summary>El primer evento con ese nombre que llegue (espera hasta 60 s).</summary>
    public async Task<JsonElement> EventoAsync(string evento)
    {
        for (var limite = DateTime.Now.AddSeconds(60); DateTime.Now < limite; await Task.Delay(100))
            foreach (var m in Publicado())
                if (m.TryGetProperty("evento", out var e) && e.GetString() == evento)
                    return m.GetProperty("datos");
        throw new TimeoutException("No llegó el evento " + evento);
    }

    /// <summary>Vincula y entra con el PIN de un usuario de los datos del sustituto (1 supervisora, 2 cajero).</summary>
    public async Task<JsonElement> EntrarAsync(long usuarioId = 2, string? pin = null)
    {
        if (Erp is null) await VincularAsync();
        return await OkAsync("login", new { usuarioId, pin = pin ?? (usuarioId switch { 1 => "1234", 2 => "1111", _ => "2222" }) });
    }

    /// <summary>La autorización de la supervisora (Ana, PIN 1234) para una acción.</summary>
    public async Task<string> SupervisoraAsync(string accion) =>
        (await OkAsync("autorizar", new { accion, pin = "1234" })).GetProperty("token").GetString()!;

    /// <summary>El error de una respuesta rechazada.</summary>
    public async Task<JsonElement> ErrorAsync(string accion, object? datos = null)
    {
        var r = await EnviarAsync(accion, datos);
        Assert.False(r.GetProperty("ok").GetBoolean(), accion + ": " + r);
        return r.GetProperty("error");
    }

    public void Dispose()
    {
        Console.SetOut(_consola);
        // Sin servidor, la sincronización en segundo plano (la de tras vincular o la de un ajuste de
        // inventario) termina enseguida; se la espera para que no escriba en la base de la caja siguiente.
        Erp?.Dispose();
        var ciclo = (SemaphoreSlim)typeof(SytaNor.Core.Servicios.ServicioCaja)
            .GetField("_ciclo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(App.Caja)!;
        if (ciclo.Wait(TimeSpan.FromSeconds(30))) ciclo.Release();
        App.Dispose();
        EnUi(_web.Dispose);
    }
}
