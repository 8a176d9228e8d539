using System.Net.Http;
using SytaNor.Core.Api;
using SytaNor.Core.Seguridad;
using SytaNor.KErp;
using SytaNor.Windows;

namespace SytaNor.Tests.KErp;

/// <summary>La caja (BrariVikCliente) contra el sustituto de K-ERP alojado en el proceso.</summary>
public class EmparejarTests
{
    [Fact]
    public async Task EmparejaYBajaConfiguracionCatalogoCertificadoYComprobantes()
    {
        using var erp = new ServidorKErp(ServidorKErp.DatosPorDefecto);
        erp.Iniciar();
        using var http = new HttpClient();
        var api = new BrariVikCliente(http, new Uri(erp.Direccion), "0123456789ABCDEF0123456789ABCDEF", "1.0.0");

        var mal = await Assert.ThrowsAsync<BrariVikApiException>(() => api.EmparejarAsync("NO-ES", "PC1"));
        Assert.Equal("CODIGO_INVALIDO", mal.Codigo);
        var par = await api.EmparejarAsync(erp.CodigoEmparejamiento, "PC1");
        api.Token = par.Token;

        var (boot, _) = await api.BootstrapAsync();
        Assert.Equal(par.Caja.Id, boot.Caja.Id);

        // Páginas chicas para recorrer los cursores como lo hace el sincronizador.
        var productos = new List<ProductoDto>();
        string? cursor = null;
        for (var hayMas = true; hayMas;)
        {
            // Pages of 4 force several cursor steps.
            var pagina = await api.CatalogoAsync<ProductoDto>("productos", cursor, 4);
            productos.AddRange(pagina.Items);
            (cursor, hayMas) = (pagina.Cursor, pagina.HayMas);
        }
        // Distinct ids guard against items repeated across pages, and their count must match the
        // total the bootstrap announced.
        Assert.Equal(boot.Catalogo.Totales["productos"], productos.Select(p => p.Id).Distinct().Count());
        // Asking again with the final cursor returns an empty page.
        Assert.Empty((await api.CatalogoAsync<ProductoDto>("productos", cursor, 4)).Items);

        var prestamos = await api.PrestamosAsync(["31", "B01"]);
        // A request of "31" comes back as serie E, tipo 31, and "B01" as serie B, tipo 01, in
        // request order.
        Assert.Equal(["E31", "B01"], prestamos.Prestamos.Select(p => p.Serie + p.Tipo));

        // La llave de la caja como la guarda fuera de Windows.
        var llave = new LlaveCajaArchivo(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "kpos-llave-" + Guid.NewGuid().ToString("N"))).FullName);
        var cert = await api.CertificadoAsync(llave.PemPublica());
        // The package is opened with the key's Descifrar as the unwrap function and disposed at
        // the end.
        using var abierto = PaqueteCertificado.Abrir(cert.Sellado, cert.Aad, llave.Descifrar);
        Assert.Equal(boot.Empresa.Rnc, abierto.Rnc);
    }
}
