/*
 * Sends drawer pulses, test pages and receipts through the system queues and checks the bytes each
 * queue received. It also checks that a missing or unknown printer fails with a fixed message.
 * Salio runs the action and returns what the named queue wrote. The service's Config delegate is
 * swapped per case to choose which printers are configured.
 */
using SytaNor.Impresion;
using static SytaNor.Tests.ColasDePrueba;

namespace SytaNor.Tests.Impresion;

/// <summary>
/// Trabajos reales por la cola del sistema: las colas POS80 y MATRICIAL de CUPS que crea
/// stubs/Impresoras/impresoras.sh escriben cada trabajo en un archivo.
/// </summary>
public sealed class ColasImpresionTests : IDisposable
{
    /// <summary>
    /// Logos are cached in a temp folder. The service is disposed after each test.
    /// </summary>
    readonly ServicioImpresion _s = new(Path.Combine(Path.GetTempPath(), "kpos-logos"), new HttpClient());

    public void Dispose() => _s.Dispose();

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public async Task Gaveta_manda_el_pulso_crudo_a_la_impresora_de_tickets(int pin)
    {
        var bytes = await Salio("POS80", () => Gaveta.AbrirAsync("POS80", pin));
        // ESC p, the ESC/POS drawer kick: the pin selects the connector and 25 and 250 are the on
        // and off times.
        Assert.Equal(new byte[] { 0x1B, 0x70, (byte)pin, 25, 250 }, bytes);
    }

    [Theory]
    [InlineData("", "Falta configurar la impresora de tickets.")]
    [InlineData("NO-EXISTE", "No se pudo abrir la gaveta en \"NO-EXISTE\": ")]   // + el motivo de lp
    public async Task Gaveta_sin_impresora_falla_con_su_mensaje(string impresora, string mensaje)
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Gaveta.AbrirAsync(impresora, 0));
        Assert.StartsWith(mensaje, ex.Message);
    }

    [Fact]
    public async Task Pagina_de_prueba_llega_a_la_cola()
    {
        var bytes = await Salio("MATRICIAL", () => _s.ImprimirPruebaAsync("MATRICIAL", "PRUEBA DE IMPRESION", "Caja 1"));
        // The matrix queue receives PostScript, not ESC/POS.
        Assert.StartsWith("%!PS", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
    }

    [Fact]
    public async Task Trabajo_sin_impresora_configurada_falla_con_su_mensaje()
    {
        _s.Config = () => new ConfigImpresoras(null, "MATRICIAL");
        // The missing ticket printer is detected before any task is returned, so the exception is
        // synchronous and the task is discarded.
        var ex = Assert.Throws<InvalidOperationException>(() => { _ = _s.ImprimirFacturaAsync(new FacturaFiscal()); });
        Assert.Equal("Falta configurar la impresora de tickets.", ex.Message);

        _s.Config = () => new ConfigImpresoras("NO-EXISTE", null);
        // An unknown printer is only detected inside the asynchronous job.
        var ex2 = await Assert.ThrowsAsync<InvalidOperationException>(() => _s.ImprimirReporteAsync(new ReporteGeneral()));
        Assert.Equal("La impresora \"NO-EXISTE\" no existe en este equipo.", ex2.Message);
    }
}
