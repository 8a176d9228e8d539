/*
 * These tests check how AlertasCaja.Calcular turns a caja state and the alerts sent by the server
 * into one ordered list. The helpers build an EstadoCaja that is linked and healthy by default, so
 * each test changes only the field it checks. All dates and thresholds are measured from the
 * single Ahora passed to Calcular. Resumen joins code, level and title, so one string comparison
 * checks both the content and the order.
 */
using SytaNor.Core.Abstracciones;
using SytaNor.Core.Api;
using SytaNor.Core.Servicios;

namespace SytaNor.Tests.Core;

public class AlertasCajaTests
{
    /// <summary>
    /// Ahora is read once so the dates in the data and the instant passed to Calcular are the same.
    /// </summary>
    static readonly DateTimeOffset Ahora = DateTimeOffset.Now;

    /// <summary>
    /// Formats a local date shifted by the given number of days, like the expiry dates in the
    /// ranges.
    /// </summary>
    static string Dia(int dias) => Ahora.LocalDateTime.Date.AddDays(dias).ToString("yyyy-MM-dd");

    /// <summary>
    /// The range runs from 1 to 100 with 101 − restantes as its sixth argument, so restantes 5
    /// gives 96. Leaving venceEn empty gives no expiry date.
    /// </summary>
    static BloqueNcf Bloque(string tipo, long restantes, int? venceEn = null, string serie = "E") =>
        new(Guid.NewGuid().ToString(), tipo, serie, 1, 100, 101 - restantes, venceEn is { } d ? Dia(d) : null!);

    static EstadoCaja Estado(bool firma = true, CertificadoResumen? cert = null, DateTimeOffset? sync = null,
        int porSubir = 0, bool vinculada = true, params BloqueNcf[] bloques) =>
        new(vinculada, "https://erp.test/", "Caja 1", "Empresa", "131000002", false, sync ?? Ahora, null,
            new Dictionary<string, long>(), cert ?? new CertificadoResumen("1", Ahora.AddYears(1), "TEST", "EMPRESA", true),
            bloques, firma, porSubir);

    static IReadOnlyList<AlertaCaja> Calcular(EstadoCaja e, params AlertaDto[] servidor) => AlertasCaja.Calcular(e, servidor, Ahora);

    static string Resumen(IReadOnlyList<AlertaCaja> a) => string.Join(" | ", a.Select(x => $"{x.Codigo}/{x.Nivel}: {x.Titulo}"));

    [Fact]
    public void CajaSinVincularNoAvisaNada() =>
        Assert.Empty(Calcular(Estado(vinculada: false, cert: null), new AlertaDto("X", "critico", "del ERP")));

    [Fact]
    public void VigilaLosNumerosQueQuedanPorTipo()
    {
        // Expected: E32 with 5 left and B01 with 3 are low, E31 at 0 is out, and expired E34
        // counts as out. E44 with 2 and the two B02 ranges of 6 each raise nothing.
        var a = Calcular(Estado(bloques:
        [
            Bloque("32", 5), Bloque("31", 0), Bloque("34", 50, venceEn: -1),   // vencido: no cuenta
            Bloque("44", 2), Bloque("01", 3, serie: "B"), Bloque("02", 6, serie: "B"), Bloque("02", 6, serie: "B"),
        ]));
        Assert.Equal("NCF_AGOTADOS/critico: Sin e-NCF E31 Crédito fiscal en esta caja"
            + " | NCF_AGOTADOS/critico: Sin e-NCF E34 Nota de crédito en esta caja"
            + " | NCF_POCOS/aviso: Quedan 5 e-NCF E32 Consumo en esta caja"
            + " | NCF_POCOS/aviso: Quedan 3 NCF B01 Crédito fiscal en esta caja", Resumen(a));
    }

    [Fact]
    public void SinFirmaEnElServidorSoloVigilaLasSeriesFisicas()
    {
        // Without signing, E32 at 0 is ignored and only the physical F01 series is reported.
        var a = Calcular(Estado(firma: false, bloques: [Bloque("32", 0), Bloque("01", 0, serie: "F")]));
        Assert.Equal("NCF_AGOTADOS/critico: Sin números F01 Factura interna en esta caja", Resumen(a));
        // Con firma, el consumo se vigila aunque no haya llegado ningún rango.
        Assert.Contains("Sin e-NCF E32", Resumen(Calcular(Estado())));
    }

    [Theory]
    [InlineData(0, "critico", "vencen hoy")]
    [InlineData(3, "critico", "vencen en 3 día(s)")]
    [InlineData(15, "aviso", "vencen en 15 día(s)")]
    [InlineData(16, null, null)]
    public void AvisaLosRangosQueVencen(int dias, string? nivel, string? texto)
    {
        // Two identical ranges give a single alert, since one is issued per type and date. 0 and 3
        // days are critical, 15 is a warning, and 16 gives nothing.
        var a = Calcular(Estado(bloques: [Bloque("32", 50, dias), Bloque("32", 50, dias)])).Where(x => x.Codigo == "NCF_VENCE").ToList();
        if (nivel is null) { Assert.Empty(a); return; }
        var v = Assert.Single(a);   // uno por tipo y fecha
        Assert.Equal((nivel, $"Los e-NCF E32 Consumo {texto}"), (v.Nivel, v.Titulo));
    }

    [Theory]
    [InlineData(-0.2, "critico", "El certificado digital está vencido")]
    [InlineData(7.6, "critico", "El certificado digital vence en 7 día(s)")]
    [InlineData(30.5, "aviso", "El certificado digital vence en 30 día(s)")]
    [InlineData(31.5, null, null)]
    public void AvisaElCertificadoPorVencer(double dias, string? nivel, string? titulo)
    {
        // Days are shown whole: 7.6 reads as 7 and 30.5 as 30. −0.2 counts as expired, and at 31.5
        // there is no alert.
        var e = Estado(cert: new CertificadoResumen("1", Ahora.AddDays(dias), "TEST", "EMPRESA", true), bloques: [Bloque("32", 50)]);
        Assert.Equal(nivel is null ? "" : $"CERTIFICADO/{nivel}: {titulo}", Resumen(Calcular(e)));
    }

    [Theory]
    [InlineData(24, 0, null)]
    [InlineData(25, 0, "aviso")]
    [InlineData(48.5, 3, "critico")]
    public void AvisaSiNoSincroniza(double horas, int porSubir, string? nivel)
    {
        // 24 hours gives no alert, 25 gives a warning, and 48.5 is critical, shown as 48 horas by
        // the int cast.
        var a = Calcular(Estado(sync: Ahora.AddHours(-horas), porSubir: porSubir, bloques: [Bloque("32", 50)]));
        if (nivel is null) { Assert.Empty(a); return; }
        var s = Assert.Single(a);
        Assert.Equal(("SIN_SINCRONIZAR", nivel, $"Sin sincronizar hace {(int)horas} horas"), (s.Codigo, s.Nivel, s.Titulo));
        Assert.Equal(porSubir > 0, s.Detalle.Contains("3 registro(s) esperan subir"));
    }

    [Fact]
    public void LosCriticosVanPrimeroYLosDelServidorSeSuman()
    {
        // The server's critical alert goes first, and its info level comes out as aviso after the
        // caja's own warning.
        var a = Calcular(Estado(bloques: [Bloque("32", 5)]),
            new AlertaDto("CONSUMO", "info", "Plan casi agotado"), new AlertaDto("ERP_CAIDO", "critico", "ERP sin sincronizar"));
        Assert.Equal("ERP_CAIDO/critico: ERP sin sincronizar | NCF_POCOS/aviso: Quedan 5 e-NCF E32 Consumo en esta caja"
            + " | CONSUMO/aviso: Plan casi agotado", Resumen(a));
    }
}
