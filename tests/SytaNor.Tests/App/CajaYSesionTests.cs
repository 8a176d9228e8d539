/*
 * Drives the point-of-sale app through CajaDePrueba, which sends named actions with
 * anonymous-object payloads and returns the JSON reply: OkAsync returns the success body and
 * ErrorAsync returns the error body. The tests cover linking and syncing with the ERP, unlinking
 * with and without pending data, cashier login with per-user themes, supervisor authorizations for
 * locked screens and the settings screen, sale settings, and the stale-sync alert. Each test
 * builds its own CajaDePrueba in a using block, so no state carries between tests. Within a test
 * the order matters, because login, linking and authorization tokens change what later actions
 * allow.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SytaNor.App;

namespace SytaNor.Tests.App;

/// <summary>Vincular, sincronizar y desvincular; la sesión del cajero, el supervisor y la configuración de venta.</summary>
public class CajaYSesionTests
{
    /// <summary>
    /// Reads a string property and throws if the property is missing; the null-forgiving operator
    /// only silences the compiler, so a JSON null comes back as null.
    /// </summary>
    static string Cadena(JsonElement e, string campo) => e.GetProperty(campo).GetString()!;

    [Fact]
    public async Task Vincular_AvisaElProgreso_Sincroniza_YDejaElLogoParaLosTickets()
    {
        using var caja = new CajaDePrueba();
        // After linking, the reply's "caja" object carries the link flag and no "ultimoError"
        // property. Its catalogue product count equals the number of product records the ERP
        // holds.
        var estado = (await caja.VincularAsync()).GetProperty("caja");
        Assert.True(estado.GetProperty("vinculada").GetBoolean());
        Assert.False(estado.TryGetProperty("ultimoError", out _), estado.ToString());
        Assert.Equal(caja.Erp!.Registros("productos").Count(), estado.GetProperty("catalogo").GetProperty("productos").GetInt64());
        // The test waits for a "progreso" event, which linking is expected to have published.
        await caja.EventoAsync("progreso");

        // El logo de la empresa queda en la caché de logos con el nombre que le da su dirección.
        var url = caja.Erp.Direccion + "logo.png";
        // The cache name is the first 32 lowercase hex characters of the SHA-256 of the UTF-8 logo
        // URL, plus ".img", so the same URL always maps to the same file.
        var archivo = Path.Combine(Composicion.Carpeta, "logos",
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..32] + ".img");
        // The logo arrives after linking has returned, so the test polls every 100 ms for up to 20
        // seconds and reports the expected path if the file never appears.
        for (var limite = DateTime.Now.AddSeconds(20); !File.Exists(archivo) && DateTime.Now < limite;) await Task.Delay(100);
        Assert.True(File.Exists(archivo), archivo);

        // Publishing product 900 on the ERP after the first sync changes the count, so the next
        // check proves that "sincronizar" fetched the new record.
        caja.Erp.Publicar("productos", 900, JsonNode.Parse("""{"id":900,"codigo":"900","descripcion":"CLAVOS 2 PULG","precio":10,"activo":true}""")!);
        var sincronizado = (await caja.OkAsync("sincronizar")).GetProperty("caja");
        Assert.Equal(caja.Erp.Registros("productos").Count(), sincronizado.GetProperty("catalogo").GetProperty("productos").GetInt64());
    }

    [Fact]
    public async Task Desvincular_ConPendientes_SeNiega_YConForzarBorraLaEmpresa()
    {
        using var caja = new CajaDePrueba();
        await caja.EntrarAsync(2);
        // Opening a shift leaves data not yet uploaded. That is why the plain unlink fails with
        // PENDIENTES_SIN_SUBIR and the caja stays linked.
        await caja.OkAsync("abrirTurno", new { fondo = 500 });
        var error = await caja.ErrorAsync("desvincular");
        Assert.Equal("PENDIENTES_SIN_SUBIR", Cadena(error, "codigo"));
        Assert.True((await caja.OkAsync("estado")).GetProperty("caja").GetProperty("vinculada").GetBoolean());

        // With forzar the unlink goes through anyway and the company's users are removed, so the
        // session lists none.
        var estado = (await caja.OkAsync("desvincular", new { forzar = true })).GetProperty("caja");
        Assert.False(estado.GetProperty("vinculada").GetBoolean());
        Assert.Empty((await caja.OkAsync("sesion")).GetProperty("usuarios").EnumerateArray());
    }

    [Fact]
    public async Task Login_Logout_YElTemaDeCadaCajero()
    {
        using var caja = new CajaDePrueba();
        // The returned cashier object carries user 2's name, and the session offers three users to
        // pick from.
        var cajero = await caja.EntrarAsync(2);
        Assert.Equal("Carlos Cajero", Cadena(cajero, "nombre"));
        Assert.Equal(3, (await caja.OkAsync("sesion")).GetProperty("usuarios").GetArrayLength());
        // The theme is stored per cashier and outlives logout. After logout the session has no
        // "cajero" but still reports the last theme.
        await caja.OkAsync("guardarTema", new { tema = "oscuro" });
        await caja.OkAsync("logout");
        var sesion = await caja.OkAsync("sesion");
        Assert.False(sesion.TryGetProperty("cajero", out _));
        Assert.Equal("oscuro", Cadena(sesion, "tema"));

        // User 3 saves a different theme, and logging back in as user 2 brings back user 2's own
        // choice. A theme name outside the known set is refused with a message.
        await caja.EntrarAsync(3);
        await caja.OkAsync("guardarTema", new { tema = "crema" });
        await caja.EntrarAsync(2);
        Assert.Equal("oscuro", Cadena(await caja.OkAsync("sesion"), "tema"));
        Assert.Equal("Tema desconocido.", Cadena(await caja.ErrorAsync("guardarTema", new { tema = "azul" }), "mensaje"));
    }

    [Theory]
    [InlineData(2, "9999", "PIN incorrecto.")]
    [InlineData(9, "1111", "Seleccione su usuario.")]
    public async Task Login_ConPinOUsuarioMalo_NoEntra(long usuarioId, string pin, string mensaje)
    {
        using var caja = new CajaDePrueba();
        await caja.VincularAsync();
        var error = await caja.ErrorAsync("login", new { usuarioId, pin });
        Assert.Equal(("DATOS_INVALIDOS", mensaje), (Cadena(error, "codigo"), Cadena(error, "mensaje")));
        // A refused login leaves no cashier in the session.
        Assert.False((await caja.OkAsync("sesion")).TryGetProperty("cajero", out _));
    }

    [Fact]
    public async Task PantallaBloqueada_PideSupervisor_YSuAutorizacionSirveUnaVez()
    {
        using var caja = new CajaDePrueba();
        await caja.EntrarAsync(2);
        // A cashier without rights gets REQUIERE_SUPERVISOR, with "accion" naming PANTALLA as what
        // must be authorized.
        var error = await caja.ErrorAsync("entrarPantalla", new { pantalla = "cuadre" });
        Assert.Equal(("REQUIERE_SUPERVISOR", "PANTALLA"), (Cadena(error, "codigo"), Cadena(error, "accion")));
        // PIN 1111 is refused as a supervisor PIN. With the accepted PIN 1234, an action outside
        // the known set is still refused.
        Assert.Equal("PIN de supervisor incorrecto.",
            Cadena(await caja.ErrorAsync("autorizar", new { accion = "PANTALLA", pin = "1111" }), "mensaje"));
        Assert.Equal("Acción a autorizar desconocida.",
            Cadena(await caja.ErrorAsync("autorizar", new { accion = "OTRA", pin = "1234" }), "mensaje"));

        // Una autorización de otra acción no abre la pantalla; la de PANTALLA la abre y se gasta.
        var descuento = Cadena(await caja.OkAsync("autorizar", new { accion = "DESCUENTO", pin = "1234" }), "token");
        Assert.Equal("REQUIERE_SUPERVISOR",
            Cadena(await caja.ErrorAsync("entrarPantalla", new { pantalla = "cuadre", autorizacion = descuento }), "codigo"));
        // supervisorId picks the supervisor. The reply gives the supervisor's name and a token
        // that opens one screen once.
        var ok = await caja.OkAsync("autorizar", new { accion = "PANTALLA", pin = "1234", supervisorId = 1 });
        Assert.Equal("Ana Supervisora", Cadena(ok, "supervisor"));
        var token = Cadena(ok, "token");
        Assert.Equal("Ana Supervisora",
            Cadena(await caja.OkAsync("entrarPantalla", new { pantalla = "cuadre", autorizacion = token }), "supervisor"));
        // Once the token has opened the screen, it stays open for this cashier without a token.
        // The spent token no longer opens a different screen.
        await caja.OkAsync("entrarPantalla", new { pantalla = "cuadre" });
        Assert.Equal("REQUIERE_SUPERVISOR",
            Cadena(await caja.ErrorAsync("entrarPantalla", new { pantalla = "devolucion", autorizacion = token }), "codigo"));
        Assert.Equal("Pantalla desconocida.", Cadena(await caja.ErrorAsync("entrarPantalla", new { pantalla = "nada" }), "mensaje"));

        // Entrar de nuevo con el PIN cierra lo que el supervisor había abierto.
        await caja.EntrarAsync(2);
        Assert.Equal("REQUIERE_SUPERVISOR", Cadena(await caja.ErrorAsync("entrarPantalla", new { pantalla = "cuadre" }), "codigo"));
        await caja.EntrarAsync(1);
        Assert.Equal("Ana Supervisora", Cadena(await caja.OkAsync("entrarPantalla", new { pantalla = "cuadre" }), "supervisor"));
    }

    [Fact]
    public async Task EntrarAConfiguracion_LibreSinEmpresa_YLuegoConPinDeSupervisor()
    {
        using var caja = new CajaDePrueba();
        // With no company linked, the settings screen answers "libre". After a cashier logs in it
        // answers "requierePin", and only the supervisor PIN gets through.
        Assert.True((await caja.OkAsync("entrarConfiguracion")).GetProperty("libre").GetBoolean());
        await caja.EntrarAsync(2);
        Assert.True((await caja.OkAsync("entrarConfiguracion")).GetProperty("requierePin").GetBoolean());
        Assert.Equal("PIN de supervisor incorrecto.",
            Cadena(await caja.ErrorAsync("entrarConfiguracion", new { pin = "1111" }), "mensaje"));
        Assert.Equal("Ana Supervisora", Cadena(await caja.OkAsync("entrarConfiguracion", new { pin = "1234" }), "supervisor"));
        // A supervisor's own login enters the settings screen without any PIN.
        await caja.EntrarAsync(1);
        Assert.Equal("Ana Supervisora", Cadena(await caja.OkAsync("entrarConfiguracion"), "supervisor"));
    }

    [Fact]
    public async Task ConfigVenta_CambiaSoloLoDado_YLosModosSeExcluyen()
    {
        using var caja = new CajaDePrueba();
        // Saving sale settings before linking is refused as OPERACION_INVALIDA.
        Assert.Equal("OPERACION_INVALIDA", Cadena(await caja.ErrorAsync("guardarConfigVenta", new { modoMuebleria = true }), "codigo"));
        await caja.VincularAsync();
        var config = await caja.OkAsync("guardarConfigVenta", new { modoColmado = true, itbisVarias = 18, elegirPrecio = true });
        Assert.True(config.GetProperty("modoColmado").GetBoolean() && config.GetProperty("elegirPrecio").GetBoolean());
        Assert.Equal(18, config.GetProperty("itbisVarias").GetDecimal());

        // Turning on modoMuebleria switches modoColmado off. itbisVarias keeps the 18 from the
        // earlier call, which shows that fields left out keep their value.
        config = await caja.OkAsync("guardarConfigVenta", new { modoMuebleria = true });
        Assert.True(config.GetProperty("modoMuebleria").GetBoolean());
        Assert.False(config.GetProperty("modoColmado").GetBoolean());
        Assert.Equal(18, config.GetProperty("itbisVarias").GetDecimal());
        // itbisVarias accepts only 0, 16 or 18. The refused 12 leaves the stored config untouched,
        // so configVenta returns exactly the last saved reply.
        Assert.Equal("El ITBIS de las ventas varias debe ser 0, 16 o 18.",
            Cadena(await caja.ErrorAsync("guardarConfigVenta", new { itbisVarias = 12 }), "mensaje"));
        Assert.Equal(config.ToString(), (await caja.OkAsync("configVenta")).ToString());
    }

    [Fact]
    public async Task Alertas_AvisanCuandoLaCajaLlevaUnDiaSinSincronizar()
    {
        using var caja = new CajaDePrueba();
        // No alerts are raised while the caja is unlinked.
        Assert.Empty((await caja.OkAsync("alertas")).EnumerateArray());
        await caja.VincularAsync();
        // Writing "ultima_sincronizacion" 30 hours back, in round-trip "o" format, straight into
        // the local store is enough to raise exactly one SIN_SINCRONIZAR alert at level "aviso".
        caja.App.Base.GuardarConfig("ultima_sincronizacion", DateTimeOffset.Now.AddHours(-30).ToString("o"));
        var alerta = Assert.Single((await caja.OkAsync("alertas")).EnumerateArray());
        Assert.Equal(("SIN_SINCRONIZAR", "aviso"), (Cadena(alerta, "codigo"), Cadena(alerta, "nivel")));
    }
}
