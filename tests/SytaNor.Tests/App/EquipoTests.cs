/*
 * Tests the register's hardware and machine settings through a disposable CajaDePrueba: printers,
 * cash drawer, scale, update download, the start-with-Windows registry entry and switching between
 * registers on one PC. Each test sends named calls with anonymous-object arguments and reads the
 * results as JsonElement. Printer output is captured with Salio, which takes the printer name and
 * the call to run and gives back the bytes. The update and registry tests touch a real temp folder
 * and the current user's registry, so the registry test removes its entry in a finally block.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using SytaNor.App;
using SytaNor.KErp;
using static SytaNor.Tests.ColasDePrueba;

namespace SytaNor.Tests.App;

/// <summary>El equipo de la caja: impresoras, gaveta, balanza, actualizaciones y varias cajas en un PC.</summary>
public class EquipoTests
{
    /// <summary>
    /// Serializes with web defaults (camelCase names), so results from Actualizador.BuscarAsync are
    /// read with the same property names as bridge results.
    /// </summary>
    static JsonElement Json(object o) => JsonSerializer.SerializeToElement(o, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    [Fact]
    public async Task Impresoras_SeListanSeGuardanYLaPruebaLlegaALaCola()
    {
        using var caja = new CajaDePrueba();
        // Before anything is saved, the list must contain both printer names used below, and the
        // "ticket" key must be absent rather than empty.
        var imp = await caja.OkAsync("impresoras");
        Assert.Superset(new HashSet<string> { "POS80", "MATRICIAL" },
            imp.GetProperty("disponibles").EnumerateArray().Select(p => p.GetString()!).ToHashSet());
        Assert.False(imp.TryGetProperty("ticket", out _));

        // The readback below checks that all four saved fields round-trip, including the intensity
        // text and the price-with-tax flag.
        await caja.OkAsync("guardarImpresoras", new { ticket = "POS80", matricial = "MATRICIAL", intensidad = "oscura", precioItbis = true });
        imp = await caja.OkAsync("impresoras");
        Assert.Equal(("POS80", "MATRICIAL", "oscura", true), (imp.GetProperty("ticket").GetString(), imp.GetProperty("matricial").GetString(),
            imp.GetProperty("intensidad").GetString(), imp.GetProperty("precioItbis").GetBoolean()));

        // Only the first four captured bytes are compared, and they must be the text "%!PS".
        var bytes = await Salio("POS80", () => caja.OkAsync("imprimirPrueba", new { impresora = "POS80" }));
        Assert.StartsWith("%!PS", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
    }

    [Fact]
    public async Task Gaveta_SeConfiguraSePruebaYSinVentaPideSupervisor()
    {
        using var caja = new CajaDePrueba();
        // The drawer output is captured on POS80, so the ticket printer is set before any drawer
        // call.
        await caja.EntrarAsync(2);
        await caja.OkAsync("guardarImpresoras", new { ticket = "POS80" });
        // The pin reads 0 before saving; it is sent as the string "1" and comes back as the
        // integer 1.
        Assert.Equal(0, (await caja.OkAsync("gaveta")).GetProperty("pin").GetInt32());
        await caja.OkAsync("guardarGaveta", new { activa = true, pin = "1" });
        Assert.Equal(1, (await caja.OkAsync("gaveta")).GetProperty("pin").GetInt32());

        // La prueba usa el pin que se está probando; abrir sin venta, el guardado.
        Assert.Equal(new byte[] { 0x1B, 0x70, 0, 25, 250 }, await Salio("POS80", () => caja.OkAsync("probarGaveta", new { pin = "0" })));
        // With no sale and no authorization, opening the drawer fails with action GAVETA. The
        // token from SupervisoraAsync for that action lets the same call through, and then the
        // third byte is 1, the saved pin.
        var error = await caja.ErrorAsync("abrirGaveta");
        Assert.Equal(("REQUIERE_SUPERVISOR", "GAVETA"), (error.GetProperty("codigo").GetString(), error.GetProperty("accion").GetString()));
        var token = await caja.SupervisoraAsync("GAVETA");
        Assert.Equal(new byte[] { 0x1B, 0x70, 1, 25, 250 },
            await Salio("POS80", () => caja.OkAsync("abrirGaveta", new { autorizacion = token, motivo = "Cambio" })));
    }

    [Fact]
    public async Task Balanza_ConPuertoAusenteNoQuedaLista_YApagadaNoPesa()
    {
        using var caja = new CajaDePrueba();
        // With nothing saved, the scale is inactive and the OPOS list is empty.
        var b = await caja.OkAsync("balanzaCaja");
        Assert.Equal((false, 0), (b.GetProperty("activa").GetBoolean(), b.GetProperty("opos").GetArrayLength()));

        // The error names COM250, so the port was trimmed and upper-cased. The settings are kept
        // anyway: the scale ends up active but not ready, a read reports "puerto" and nothing has
        // been received.
        var error = await caja.ErrorAsync("guardarBalanzaCaja", new { puerto = " com250 ", protocolo = "zebra" });
        Assert.Equal("OPERACION_INVALIDA", error.GetProperty("codigo").GetString());
        Assert.StartsWith("No se pudo abrir el puerto COM250", error.GetProperty("mensaje").GetString());
        b = await caja.OkAsync("balanzaCaja");
        Assert.Equal((true, false), (b.GetProperty("activa").GetBoolean(), b.GetProperty("lista").GetBoolean()));
        Assert.Equal("puerto", (await caja.OkAsync("leerPeso")).GetProperty("estado").GetString());
        Assert.Equal(0, (await caja.OkAsync("recibidoBalanza")).GetArrayLength());

        // Saving an empty port returns true and deletes the balanza_caja entry, after which a
        // weight read reports "no_lista" instead of "puerto".
        Assert.True((await caja.OkAsync("guardarBalanzaCaja", new { puerto = "" })).GetBoolean());
        Assert.Null(caja.App.Base.LeerConfig("balanza_caja"));
        Assert.Equal("no_lista", (await caja.OkAsync("leerPeso")).GetProperty("estado").GetString());
    }

    [Fact]
    public async Task Actualizacion_NuevaSeBajaYVerifica_OtraSumaSeRechaza_LaMismaVersionNo()
    {
        // A unique temp folder per run holds the feed and installer the test server publishes.
        var carpeta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "kpos-act-" + Guid.NewGuid().ToString("N"))).FullName;
        using var erp = new ServidorKErp(ServidorKErp.DatosPorDefecto) { CarpetaActualizaciones = carpeta };
        erp.Iniciar();
        using var http = new HttpClient();
        // La dirección la guarda el puente; sin ventana no busca, pero la deja en la caja.
        using var caja = new CajaDePrueba();
        // The search call itself fails here, but the URL it carries is stored in the register's
        // config, which the Actualizador reads through its second delegate.
        await caja.ErrorAsync("buscarActualizacion", new { url = erp.Direccion + "actualizaciones/feed.json" });
        var act = new Actualizador(() => http, () => caja.App.Base.LeerConfig("actualizaciones_url"));
        byte[] instalador = [0x4D, 0x5A, 1, 2, 3];
        File.WriteAllBytes(Path.Combine(carpeta, "K-POS-9.0.0.exe"), instalador);
        // Rewrites feed.json with a version, the installer file name and the expected SHA-256 in
        // hex; only the version and the hash change between steps.
        void Feed(string version, byte[] suma) => File.WriteAllText(Path.Combine(carpeta, "feed.json"),
            JsonSerializer.Serialize(new { version, url = "K-POS-9.0.0.exe", sha256 = Convert.ToHexString(suma) }));

        // With a matching hash, 9.0.0 is reported as available and ready, and the downloaded copy
        // under Composicion.Carpeta/actualizaciones equals the published bytes.
        Feed("9.0.0", SHA256.HashData(instalador));
        var e = Json(await act.BuscarAsync());
        Assert.Equal(("9.0.0", true), (e.GetProperty("disponible").GetString(), e.GetProperty("lista").GetBoolean()));
        Assert.Equal(instalador, File.ReadAllBytes(Path.Combine(Composicion.Carpeta, "actualizaciones", "K-POS-9.0.0.exe")));

        // The feed now announces the hash of the single byte 1, so the download does not match: an
        // error comes back and no file for 9.1.0 is kept.
        Feed("9.1.0", SHA256.HashData([1]));
        e = Json(await act.BuscarAsync());
        Assert.Equal("El instalador descargado no coincide con el publicado.", e.GetProperty("error").GetString());
        Assert.False(File.Exists(Path.Combine(Composicion.Carpeta, "actualizaciones", "K-POS-9.1.0.exe")));

        // When the feed version equals Composicion.Version, disponible is JSON null and lista is
        // false, even though the hash matches.
        Feed(Composicion.Version, SHA256.HashData(instalador));
        e = Json(await act.BuscarAsync());
        Assert.Equal((JsonValueKind.Null, false), (e.GetProperty("disponible").ValueKind, e.GetProperty("lista").GetBoolean()));
    }

    [Fact]
    public void IniciarConWindows_PoneYQuitaLaEntradaRun_YIniciarLaCorrige()
    {
        // The per-user Run key under HKEY_CURRENT_USER is both read and written.
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        try
        {
            Instalacion.IniciarConWindows(true);
            Assert.True(Instalacion.IniciaConWindows());
            // Overwrites the entry with another path, so the test can check that
            // Instalacion.Iniciar rewrites it to the quoted location of the assembly that contains
            // Composicion.
            using (var run = Registry.CurrentUser.OpenSubKey(Run, writable: true)!) run.SetValue("K-POS", "\"C:\\viejo\\K-POS.exe\"");
            Instalacion.Iniciar();
            using (var run = Registry.CurrentUser.OpenSubKey(Run)!)
                Assert.Equal("\"" + typeof(Composicion).Assembly.Location + "\"", run.GetValue("K-POS"));
        }
        finally { Instalacion.IniciarConWindows(false); }
        // Runs after the finally block has removed the entry, which confirms the removal.
        Assert.False(Instalacion.IniciaConWindows());
    }

    [Fact]
    public async Task CambiarCaja_LaOtraTieneSuPerfilIdentidadYLlave_YElCajeroPasa()
    {
        using var caja = new CajaDePrueba();
        await caja.EntrarAsync(2);
        // Switching to profile 2 reports it as active and asks for a restart; CambiarDeCaja stands
        // for that restart, and the new profile starts unlinked.
        var cambio = await caja.OkAsync("cambiarCaja", new { perfil = 2 });
        Assert.Equal((2, true), (cambio.GetProperty("activa").GetInt32(), cambio.GetProperty("reiniciar").GetBoolean()));

        caja.CambiarDeCaja();
        Assert.Equal(2, caja.App.Perfil);
        Assert.False((await caja.OkAsync("estado")).GetProperty("caja").GetProperty("vinculada").GetBoolean());
        // Counts the "estado" events published so far, then polls every 100 ms, up to 600 times
        // (about 60 s), until a new one appears after linking.
        int eventos = caja.Publicado().Count(m => m.TryGetProperty("evento", out var e) && e.GetString() == "estado");
        // Links with the server's code for register 2.
        await caja.OkAsync("vincular", new { servidor = caja.Erp!.Direccion, codigo = caja.Erp.Codigos[2] });
        for (int i = 0; i < 600 && caja.Publicado().Count(m => m.TryGetProperty("evento", out var e) && e.GetString() == "estado") == eventos; i++)
            await Task.Delay(100);

        // The server now holds two devices with register ids 1 and 2, each with its own hardware
        // identity and fingerprint key.
        var equipos = caja.Erp.Estado.Dispositivos.Values.OrderBy(d => d.CajaId).ToList();
        Assert.Equal([1L, 2L], equipos.Select(d => d.CajaId));
        Assert.NotEqual(equipos[0].Hardware, equipos[1].Hardware);
        Assert.NotEqual(equipos[0].LlaveHuella, equipos[1].LlaveHuella);
        // The signed-in cashier carries over without logging in again; the session names register
        // 2 and lists both registers.
        var sesion = await caja.OkAsync("sesion");
        Assert.Equal(("Carlos Cajero", "Caja 2"), (sesion.GetProperty("cajero").GetProperty("nombre").GetString(), sesion.GetProperty("caja").GetString()));
        var cajas = sesion.GetProperty("cajas");
        Assert.Equal(2, cajas.GetProperty("activa").GetInt32());
        Assert.Equal(["Caja 1", "Caja 2"], cajas.GetProperty("cajas").EnumerateArray().Select(c => c.GetProperty("nombre").GetString()));
    }
}
