/*
 * Checks how Comprobantes chooses the document type for a sale. PorDefecto picks a default from
 * the client and a map of type codes to numbers left. Codigo normalizes a requested code.
 * Impedimento explains why a type cannot be used. Opciones lists types with their availability.
 * NotasPara lists the note types allowed for an existing document number.
 */
using SytaNor.Core.Ventas;

namespace SytaNor.Tests.Core;

public class ComprobantesTests
{
    /// <summary>
    /// tipo is the type stored on the client. Id and name are fixed because only RNC and type
    /// affect the choice.
    /// </summary>
    static ClienteLocal Cliente(string rnc, string tipo) => new(7, "Cliente", rnc, tipo);

    [Theory]
    [InlineData(null, null, "", "32")]                   // sin cliente: consumo
    [InlineData("131000002", "", "", "31")]              // contribuyente sin tipo: crédito fiscal
    [InlineData("131000002", "E31", "", "31")]           // prefijo de caja vieja
    [InlineData("131000002", "01", "", "31")]
    [InlineData("999999999", "31", "", "32")]            // comodín: no tiene RNC
    [InlineData("131-00000-2", "", "", "32")]            // RNC con guiones: no es válido
    [InlineData("131000002", "B01", "B01", "B01")]       // serie B con números
    [InlineData("131000002", "B01", "", "31")]           // B sin números: su gemelo electrónico
    [InlineData("00113918205", "b14", "B14", "B14")]
    [InlineData("00113918205", "F01", "", "31")]
    public void PorDefecto(string? rnc, string? tipo, string conNumeros, string esperado)
    {
        // Only "32" has numbers by default, and a type missing from the map counts as having none.
        // conNumeros adds 3 numbers to one series. For example, a valid RNC with B01 but no B01
        // numbers falls back to its electronic twin 31.
        var restantes = new Dictionary<string, long> { ["32"] = 10 };
        if (conNumeros != "") restantes[conNumeros] = 3;
        // A null rnc means no client at all, not a client without an RNC.
        Assert.Equal(esperado, Comprobantes.PorDefecto(rnc is null ? null : Cliente(rnc, tipo!), restantes));
    }

    [Theory]
    [InlineData("", "", "F02")]                          // consumo → serie F (F02 antes que F01)
    [InlineData("131000002", "31", "31")]                // lo que pide RNC nunca pasa a interna
    public void PreferirFSoloCambiaElConsumo(string rnc, string tipo, string esperado)
    {
        // With preferirF set, a consumption sale moves to series F and picks F02 over F01. A
        // request that needs an RNC keeps its electronic type.
        var restantes = new Dictionary<string, long> { ["F01"] = 5, ["F02"] = 5, ["F04"] = 5 };
        Assert.Equal(esperado, Comprobantes.PorDefecto(Cliente(rnc, tipo), restantes, preferirF: true));
        // F04 es la nota interna: no recibe ventas.
        Assert.Equal("32", Comprobantes.PorDefecto(null, new Dictionary<string, long> { ["F04"] = 5 }, preferirF: true));
    }

    /// <summary>
    /// Codigo drops the E prefix regardless of case and maps 14 and 15 to 44 and 45. It keeps
    /// series codes upper-cased and returns null for 34 and for null.
    /// </summary>
    [Theory]
    [InlineData("E31", "31")]
    [InlineData("e32", "32")]
    [InlineData("14", "44")]
    [InlineData("15", "45")]
    [InlineData("b01", "B01")]     // código de serie: se conserva
    [InlineData("F01", "F01")]
    [InlineData("34", null)]       // la nota no se vende
    [InlineData(null, null)]
    public void Codigo(string? pedido, string? esperado) => Assert.Equal(esperado, Comprobantes.Codigo(pedido));

    [Theory]
    [InlineData("31", null, "necesita un cliente con RNC")]
    [InlineData("B15", "12345", "no tiene RNC")]
    [InlineData("B03", "131000002", "no vende")]
    [InlineData("F04", null, "no vende")]
    [InlineData("34", null, "no vende")]
    [InlineData("F01", null, null)]
    [InlineData("44", "00113918205", null)]
    public void Impedimento(string tipo, string? rnc, string? motivo)
    {
        // A null result means the type is allowed. Otherwise the message is matched by fragment
        // only.
        var m = Comprobantes.Impedimento(tipo, rnc is null ? null : Cliente(rnc, ""));
        if (motivo is null) Assert.Null(m); else Assert.Contains(motivo, m);
    }

    [Fact]
    public void OpcionesListaElectronicasYLuegoSeriesVendibles()
    {
        // B02 has zero numbers left but is still listed. B03, B04 and F04 never appear because
        // they are not sold. Electronic types come first, then the remaining series in code order.
        var restantes = new Dictionary<string, long>
            { ["32"] = 5, ["B01"] = 3, ["B03"] = 9, ["B04"] = 2, ["F04"] = 1, ["F02"] = 1, ["B02"] = 0 };
        var o = Comprobantes.Opciones(null, restantes);
        Assert.Equal(new[] { "31", "32", "44", "45", "B01", "B02", "F02" }, o.Select(x => x.Tipo));
        // Without a client only 32 and F02 are usable. B01 has numbers but still needs a client
        // with an RNC.
        Assert.Equal(new[] { "32", "F02" }, o.Where(x => x.Disponible).Select(x => x.Tipo));
        // Type 31 lacks both a client and E31 numbers, and the client reason is the one reported.
        Assert.Contains("RNC", o.Single(x => x.Tipo == "31").Motivo);   // el motivo del cliente gana

        // With a valid RNC, B01 becomes usable. Type 31 is now blocked only because no E31 numbers
        // remain.
        o = Comprobantes.Opciones(Cliente("131000002", ""), restantes);
        Assert.Equal(new[] { "32", "B01", "F02" }, o.Where(x => x.Disponible).Select(x => x.Tipo));
        Assert.Contains("no tiene secuencias E31", o.Single(x => x.Tipo == "31").Motivo);
    }

    /// <summary>
    /// A B document gets B04 only when B04 has numbers, and 34 always. An F document gets F04. An
    /// electronic document, in either case of the prefix, gets only 34.
    /// </summary>
    [Theory]
    [InlineData("B0100000001", "B04,34", "B04,34")]
    [InlineData("B0100000001", "", "34")]        // sin secuencias: la electrónica
    [InlineData("B0100000001", "34", "34")]
    [InlineData("F0100000001", "B04,34", "F04")]
    [InlineData("E310000000001", "B04", "34")]
    [InlineData("e320000000001", "", "34")]
    public void NotasPara(string encf, string conNumeros, string esperado)
    {
        // Each listed type gets one number left. An empty string gives an empty map.
        var restantes = conNumeros.Split([','], StringSplitOptions.RemoveEmptyEntries).ToDictionary(k => k, _ => 1L);
        Assert.Equal(esperado, string.Join(",", Comprobantes.NotasPara(encf, restantes)));
    }
}
