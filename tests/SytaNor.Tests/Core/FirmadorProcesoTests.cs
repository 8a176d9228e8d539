/*
 * Runs the same signing through FirmadorProceso, which drives an external signer executable. The
 * test loads a certificate, reads the health response, signs an E32, checks the output and checks
 * an error code carried back.
 */
using SytaNor.Core.Firma;

namespace SytaNor.Tests.Core;

public class FirmadorProcesoTests
{
    /// <summary>El firmador externo (stubs/Firmador) compilado con la misma configuración que las pruebas.</summary>
    static string Ejecutable()
    {
        // Walks up from the test output folder to the one holding SytaNor.slnx. It then reuses the
        // output folder's last two names to find the stub built with the same settings.
        var salida = new DirectoryInfo(AppContext.BaseDirectory);
        var raiz = salida;
        while (!File.Exists(Path.Combine(raiz.FullName, "SytaNor.slnx"))) raiz = raiz.Parent!;
        return Path.Combine(raiz.FullName, "stubs", "Firmador", "bin", salida.Parent!.Name, salida.Name, "sytanor-signer.exe");
    }

    [Fact]
    public async Task FirmaPorElProcesoExterno()
    {
        using var f = new FirmadorProceso(Ejecutable());
        var p12 = CertificadoPrueba.P12(DateTime.UtcNow.AddYears(1));
        await f.CargarAsync(Convert.ToBase64String(p12), CertificadoPrueba.Clave);
        // The health response reports the serial as lowercase hex.
        Assert.Equal("5a17", (string?)(await f.SaludAsync())["certificado"]?["serialNumber"]);

        // An E32 at 236 falls below the summary threshold, so EsResumen is true.
        var r = await f.FirmarAsync(FirmadorNativoTests.Solicitud("E320000000001"));
        Assert.Contains("<NombreItem>CAFÉ &lt;MOLIDO&gt; &amp; MÁS</NombreItem>", r.Xml);
        Assert.Contains("<SignatureValue>" + r.CodigoSeguridad, r.Xml);
        Assert.Equal((true, "236.00"), (r.EsResumen, r.MontoTotal));
        Assert.EndsWith("&codigoseguridad=" + Uri.EscapeDataString(r.CodigoSeguridad), r.UrlQr);

        var e = await Assert.ThrowsAsync<FirmadorException>(() => f.FirmarAsync(FirmadorNativoTests.Solicitud("E310000000001", ambiente: "DEV")));
        Assert.Equal("INVALID_REQUEST", e.Codigo);
    }
}
