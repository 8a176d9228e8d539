using SytaNor.Core.Clientes;

namespace SytaNor.Tests;

public class RncCedulaTests
{
    [Fact]
    public void Prueba() => Assert.False(RncCedula.RncValido("123"));
}
