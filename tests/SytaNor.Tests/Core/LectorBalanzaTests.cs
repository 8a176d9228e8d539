/*
 * Checks LectorBalanza reading a weight through IPuertoBalanza under the rules of ProtocoloBalanza
 * (zebra, w, continuo, personalizado). PuertoPrueba scripts the scale's replies. The tests cover
 * retrying until stable, final states, port failures, routing scans to the Escaneo event, message
 * classification and command unescaping.
 */
using System.Text;
using SytaNor.Core.Ventas;

namespace SytaNor.Tests.Core;

public class LectorBalanzaTests
{
    /// <summary>Balanza de prueba: a cada comando contesta con el siguiente grupo de trozos (el último se repite).</summary>
    sealed class PuertoPrueba(params string[][] respuestas) : IPuertoBalanza
    {
        public readonly List<string> Escrito = [];
        public Exception? FallaAlEscribir;
        public event Action<byte[]>? Recibido;

        public void Escribir(byte[] datos)
        {
            // When set, every write throws, simulating a broken port.
            if (FallaAlEscribir is not null) throw FallaAlEscribir;
            Escrito.Add(Encoding.ASCII.GetString(datos));
            if (respuestas.Length > 0)
                foreach (var trozo in respuestas[Math.Min(Escrito.Count, respuestas.Length) - 1]) Enviar(trozo);
        }

        /// <summary>
        /// Also lets a test push data the scale sends unasked.
        /// </summary>
        public void Enviar(string s) => Recibido?.Invoke(Encoding.ASCII.GetBytes(s));
        public void Dispose() { }
    }

    /// <summary>
    /// Port name is fixed. Comando and patron only matter for personalizado.
    /// </summary>
    static LectorBalanza Lector(PuertoPrueba p, string protocolo = "zebra", string? comando = null, string? patron = null) =>
        new(p, new ProtocoloBalanza(new ConfigBalanzaCaja("COM1", Protocolo: protocolo, Comando: comando, Patron: patron)));

    [Fact]
    public async Task ZebraReintentaHastaQueElPesoSeEstabiliza()
    {
        // Ruido antes del STX se descarta y la respuesta puede llegar en trozos.
        var p = new PuertoPrueba(["\u0002S141\r"], ["basura\u0002S14", "40125\r\n"]);
        var r = await Lector(p).LeerPesoAsync();
        Assert.Equal((true, 1.25m), (r.Ok, r.Peso));
        Assert.Equal(new[] { "S11\r", "S11\r" }, p.Escrito);
    }

    [Theory]
    [InlineData("S142\r", "sobrecarga")]
    [InlineData("S141\r", "inestable")]
    [InlineData("S143\r", "cero")]
    [InlineData("S140\r", "no_lista")]
    [InlineData("?\r", "sin_respuesta")]
    public async Task ZebraSinPesoDaElEstadoDelUltimoMensaje(string respuesta, string estado)
    {
        var p = new PuertoPrueba([respuesta]);
        // Every poll gets the same reply until the one-second timeout, and the last status is
        // reported.
        var r = await Lector(p).LeerPesoAsync(TimeSpan.FromSeconds(1));
        Assert.Equal((false, estado), (r.Ok, r.Estado));
        // La sobrecarga no se reintenta.
        if (estado == "sobrecarga") Assert.Single(p.Escrito);
    }

    [Fact]
    public async Task FallaDelPuertoAlEscribir()
    {
        // A write exception becomes state "puerto" instead of propagating.
        var p = new PuertoPrueba { FallaAlEscribir = new IOException("cable") };
        Assert.Equal("puerto", (await Lector(p).LeerPesoAsync()).Estado);
    }

    [Fact]
    public async Task WYPersonalizadoMandanSuComando()
    {
        // W sends "W\r". Personalizado sends its unescaped command and reads capture group 1,
        // scaled by the decimals: 01250 becomes 12.50.
        var w = new PuertoPrueba(["  12.50 lb\r"]);
        Assert.Equal(12.50m, (await Lector(w, "w").LeerPesoAsync()).Peso);
        Assert.Equal(new[] { "W\r" }, w.Escrito);

        var q = new PuertoPrueba(["WT:01250\u0003"]);
        Assert.Equal(12.50m, (await Lector(q, "personalizado", @"P\x05\r", @"WT:(\d+)").LeerPesoAsync()).Peso);
        Assert.Equal(new[] { "P\u0005\r" }, q.Escrito);
    }

    [Fact]
    public async Task ContinuoSoloEscucha()
    {
        // Continuo never writes. The 200 ms delay shows the read waits for pushed data.
        var p = new PuertoPrueba();
        var lectura = Lector(p, "continuo").LeerPesoAsync();
        await Task.Delay(200);
        p.Enviar("ST,GS,+001.25lb\r\n");
        Assert.Equal(1.25m, (await lectura).Peso);
        Assert.Empty(p.Escrito);
    }

    [Fact]
    public async Task ElEscaneoVaAlEventoYNoComoPeso()
    {
        // The unsolicited scan and the scan returned for the first poll both go to Escaneo. The
        // reader polls again and takes the weight.
        var p = new PuertoPrueba(["S08A0123456789\r"], ["S1440125\r"]);
        using var lector = Lector(p);
        var codigos = new List<string>();
        lector.Escaneo += codigos.Add;
        p.Enviar("S08F7501031311309\r");
        var r = await lector.LeerPesoAsync();
        Assert.Equal(1.25m, r.Peso);
        Assert.Equal(new[] { "7501031311309", "0123456789" }, codigos);
    }

    /// <summary>
    /// A bare number is a scan only when Escaner is on. W scales an integer by the decimals (1234 →
    /// 12.34) and accepts a comma. A leading ? or a US status means unstable. Continuo needs a
    /// point or comma, otherwise it is a scan.
    /// </summary>
    [Theory]
    [InlineData("zebra", true, "S1440125", "peso", 1.25, null)]
    [InlineData("zebra", true, "S1440001.25 lb", "peso", 1.25, null)]
    [InlineData("zebra", true, "S1440000", "cero", 0, null)]
    [InlineData("zebra", true, "S145", "desconocido", 0, null)]
    [InlineData("zebra", true, "S08FF12345", "escaneo", 0, "12345")]
    [InlineData("zebra", true, "S08B1123", "escaneo", 0, "123")]
    [InlineData("zebra", true, "S08Abc", "escaneo", 0, "Abc")]
    [InlineData("zebra", true, "7501031311309", "escaneo", 0, "7501031311309")]
    [InlineData("zebra", false, "7501031311309", "desconocido", 0, null)]
    [InlineData("w", true, "1234", "peso", 12.34, null)]              // sin punto: se escala por los decimales
    [InlineData("w", true, "12,50 kg", "peso", 12.50, null)]
    [InlineData("w", true, "?12.34", "inestable", 0, null)]
    [InlineData("w", true, "0.00", "cero", 0, null)]
    [InlineData("continuo", true, "US,GS,+001.25lb", "inestable", 0, null)]
    [InlineData("continuo", true, "1234", "escaneo", 0, "1234")]      // continuo exige punto o coma
    [InlineData("personalizado", true, "WT:00000", "cero", 0, null)]
    [InlineData("personalizado", true, "WT:01250", "peso", 12.50, null)]
    public void Clasificar(string protocolo, bool escaner, string mensaje, string tipo, decimal peso, string? codigo)
    {
        var p = new ProtocoloBalanza(new ConfigBalanzaCaja("COM1", Protocolo: protocolo, Patron: @"WT:(\d+)", Escaner: escaner));
        Assert.Equal(new MensajeBalanza(tipo, peso, codigo), p.Clasificar(mensaje));
    }

    /// <summary>
    /// \xNN, \r and \n become bytes. Unknown escapes, a trailing backslash and bad hex stay
    /// literal.
    /// </summary>
    [Theory]
    [InlineData(@"P\x05\r\n", "P\u0005\r\n")]
    [InlineData(@"\q\", @"\q\")]        // escape desconocido y barra final: literales
    [InlineData(@"\xZZ", @"\xZZ")]
    public void Desescapar(string comando, string bytes) =>
        Assert.Equal(Encoding.ASCII.GetBytes(bytes), ProtocoloBalanza.Desescapar(comando));
}
