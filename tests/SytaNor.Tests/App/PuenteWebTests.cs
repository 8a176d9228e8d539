/*
 * These tests drive the caja through the web bridge with CajaDePrueba, reading the reply as JSON.
 * OkAsync returns the data of a successful action and ErrorAsync returns the error object, whose
 * codigo and mensaje are compared. EnviarCrudoAsync posts a raw message, optionally with an
 * origin, and Publicado lists the replies the bridge sent back.
 */
namespace SytaNor.Tests.App;

public class PuenteWebTests
{
    [Fact]
    public async Task Estado_DaLaVersionYUnaCajaSinVincular()
    {
        using var caja = new CajaDePrueba();
        // A fresh CajaDePrueba has never been linked, so the status reports the app version and
        // vinculada false.
        var estado = await caja.OkAsync("estado");
        Assert.Equal(SytaNor.App.Composicion.Version, estado.GetProperty("app").GetString());
        Assert.False(estado.GetProperty("caja").GetProperty("vinculada").GetBoolean());
    }

    [Fact]
    public async Task LasAccionesDelMostradorLlegan_AlControlador()
    {
        using var caja = new CajaDePrueba();
        // Before any login the session already reports caja 1 as active and the claro theme.
        var sesion = await caja.OkAsync("sesion");
        Assert.Equal(1, sesion.GetProperty("cajas").GetProperty("activa").GetInt32());
        Assert.Equal("claro", sesion.GetProperty("tema").GetString());
    }

    [Theory]
    [InlineData("noExiste", null, "DATOS_INVALIDOS", "Acción desconocida: noExiste")]
    [InlineData("movimiento", null, "OPERACION_INVALIDA", "Ingrese con su PIN.")]
    [InlineData("ventana", null, "OPERACION_INVALIDA", "Sin ventana.")]
    [InlineData("imprimirPrueba", "{\"impresora\":\"\"}", "DATOS_INVALIDOS", "Seleccione una impresora.")]
    public async Task LosErrores_LleganConSuCodigo(string accion, string? datos, string codigo, string mensaje)
    {
        using var caja = new CajaDePrueba();
        // Each case either has no payload (null) or a JSON string that is parsed into the element
        // sent with the action.
        var error = await caja.ErrorAsync(accion, datos is null ? null : System.Text.Json.JsonDocument.Parse(datos).RootElement);
        Assert.Equal(codigo, error.GetProperty("codigo").GetString());
        Assert.Equal(mensaje, error.GetProperty("mensaje").GetString());
    }

    [Fact]
    public async Task UnMensajeDeOtroOrigen_NoTieneRespuesta()
    {
        using var caja = new CajaDePrueba();
        // This message names an origin other than the default one, so it must get no reply at all,
        // not even an error.
        await caja.EnviarCrudoAsync("{\"id\":\"9\",\"accion\":\"estado\"}", "https://otro.sitio/index.html");
        await caja.EnviarCrudoAsync("{\"id\":\"10\",\"accion\":\"estado\"}");
        // Only the reply with id 10 should have been published; id 9 from the foreign origin never
        // appears.
        Assert.Equal(["10"], caja.Publicado().Select(m => m.GetProperty("id").GetString()));
    }
}
