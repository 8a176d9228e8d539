/*
 * Tests RncCedula: an RNC is valid only with nine digits and a matching check digit, a cédula only
 * with eleven, and Valido accepts either by length without cleaning dashes itself; Normalizar
 * strips dashes and spaces and gives null when nothing is left.
 */
using SytaNor.Core.Clientes;

namespace SytaNor.Tests.Core;

public class RncCedulaTests
{
    [Theory]
    [InlineData("131000002", true)]
    [InlineData("101010632", true)]
    [InlineData("131000001", false)]    // dígito verificador errado
    [InlineData("13100000", false)]
    [InlineData("13100000A", false)]
    public void RncValido(string rnc, bool valido) => Assert.Equal(valido, RncCedula.RncValido(rnc));

    [Theory]
    [InlineData("00113918205", true)]
    [InlineData("00113918204", false)]
    [InlineData("0011391820", false)]
    public void CedulaValida(string ced, bool valida) => Assert.Equal(valida, RncCedula.CedulaValida(ced));

    [Theory]
    [InlineData("131000002", true)]
    [InlineData("131000001", false)]
    [InlineData("00113918205", true)]
    [InlineData("1310000021", false)]   // 10 dígitos
    [InlineData("131-00000-2", false)]  // con guiones: se normaliza antes
    [InlineData("", false)]
    public void Valido(string v, bool valido) => Assert.Equal(valido, RncCedula.Valido(v));

    [Theory]
    [InlineData("1-31-00000-2", "131000002")]
    [InlineData(" -- ", null)]
    [InlineData(null, null)]
    public void Normalizar(string? v, string? esperado) => Assert.Equal(esperado, RncCedula.Normalizar(v!));
}
