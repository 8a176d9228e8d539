/*
 * Protected data must round-trip, and flipping one bit of the protected blob must make Desproteger
 * throw a CryptographicException or a subclass.
 */
using System.Security.Cryptography;
using System.Text;
using SytaNor.Windows;

namespace SytaNor.Tests.Windows;

public class ProtectorDpapiTests
{
    [Fact]
    public void DevuelveElTokenYRechazaDatosAlterados()
    {
        var p = new ProtectorDpapi();
        var protegido = p.Proteger(Encoding.UTF8.GetBytes("token-123"));
        Assert.Equal("token-123", Encoding.UTF8.GetString(p.Desproteger(protegido)));
        protegido[protegido.Length - 1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => p.Desproteger(protegido));
    }
}
