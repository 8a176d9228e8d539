/*
 * BalanzaWindows is static, so Configurar changes global state that every test here shares. A port
 * or OPOS control that cannot be opened leaves the scale not ready, with the name in Error, and a
 * read fails with state "puerto". The Apagada config clears Error, and a read then reports
 * "no_lista". ConfigBalanzaCaja.Error checks the port name and, for the "personalizado" protocol,
 * the pattern.
 */
using SytaNor.Core.Ventas;
using SytaNor.Windows;

namespace SytaNor.Tests.Windows;

public class BalanzaWindowsTests
{
    [Theory]
    [InlineData("COM250", "zebra", "COM250")]
    [InlineData("ZEBRA_SCALE", "opos", "OPOS.Scale")]
    public async Task SinPuertoNiControlNoQuedaListaYLaApagadaLaDesactiva(string puerto, string protocolo, string motivo)
    {
        // With the opos protocol, the port string is taken as a control name, and the error names
        // OPOS.Scale.
        BalanzaWindows.Configurar(new ConfigBalanzaCaja(puerto, Protocolo: protocolo, Escaner: false));
        Assert.False(BalanzaWindows.Lista);
        Assert.Contains(motivo, BalanzaWindows.Error);
        var r = await BalanzaWindows.LeerPesoAsync();
        Assert.Equal((false, "puerto", BalanzaWindows.Error), (r.Ok, r.Estado, r.Mensaje));

        BalanzaWindows.Configurar(ConfigBalanzaCaja.Apagada);
        Assert.Equal((false, false, null), (BalanzaWindows.Config.Activa, BalanzaWindows.Lista, BalanzaWindows.Error));
        r = await BalanzaWindows.LeerPesoAsync();
        Assert.Equal((false, "no_lista"), (r.Ok, r.Estado));
    }

    [Theory]
    [InlineData("COM", null, "Elija el puerto")]
    [InlineData("/dev/ttyS0", null, "Elija el puerto")]
    [InlineData("COM3", "(", "no es válido")]
    [InlineData("COM3", @"\d+", "necesita un grupo")]
    [InlineData("COM3", @"(\d+) lb", null)]
    public void ConfigRechazaPuertoOPatronMalos(string puerto, string? patron, string? error)
    {
        // A pattern only applies to the "personalizado" protocol and must be a valid regex with a
        // capture group.
        var c = new ConfigBalanzaCaja(puerto, Protocolo: patron is null ? "zebra" : "personalizado", Patron: patron);
        if (error is null) Assert.Null(c.Error());
        else Assert.Contains(error, c.Error());
    }
}
