using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SytaNor.App;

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

    readonly StringWriter _salida = new();
    readonly TextWriter _consola = Console.Out;
    readonly WebView2 _web = new();
    int _id;

    public Composicion App { get; }
    public PuenteWeb Puente { get; }

    public CajaDePrueba()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(Composicion.Carpeta)) Directory.Delete(Composicion.Carpeta, true);
        Console.SetOut(_salida);
        App = Composicion.Crear();
        _web.EnsureCoreWebView2Async().Wait();
        Puente = new PuenteWeb(_web.CoreWebView2, App, _web);
    }

    /// <summary>Lo que la página recibió (respuestas y eventos), en orden.</summary>
    public List<JsonElement> Publicado() => _salida.ToString()
        .Split(['\n'], StringSplitOptions.RemoveEmptyEntries)
        .Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList();

    public Task EnviarCrudoAsync(string json, string origen = "https://sytanor.app/index.html")
        => Puente.RecibirAsync(new CoreWebView2WebMessageReceivedEventArgs(origen, json));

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
        App.Dispose();
        _web.Dispose();
    }
}
