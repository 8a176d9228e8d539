/*
 * Checks DistribucionPagos.Netear. It takes the amount entered per payment-form id, the sale total
 * and the known forms, and returns net payments per form along with received, change, balance,
 * credit and payment state. Forms coded 01, 02 and 04 are cash, card and credit note.
 */
using SytaNor.Core.Ventas;

namespace SytaNor.Tests.Core;

public class DistribucionPagosTests
{
    const long Efectivo = 1, Tarjeta = 2, Nota = 3;
    static readonly FormaPagoCaja[] Formas =
        [new(Efectivo, "01", "EFECTIVO"), new(Tarjeta, "02", "TARJETA"), new(Nota, "04", "CRÉDITO NOTA")];

    static ResultadoPagos Netear(decimal total, params (long Id, decimal Monto)[] p) =>
        DistribucionPagos.Netear(p.ToDictionary(x => x.Id, x => x.Monto), total, Formas);

    [Fact]
    public void ElCambioSaleSoloDelEfectivo()
    {
        // Worked example: 300 card plus 400 cash is 700 received. The 200 of change comes out of
        // cash, so cash nets to 200 and the card keeps 300.
        var r = Netear(500m, (Tarjeta, 300m), (Efectivo, 400m));
        Assert.Equal((700m, 200m, 0m, "SALDADA"), (r.Recibido, r.Cambio, r.Saldo, r.EstadoPago));
        Assert.Equal(300m, r.Pagos[Tarjeta]);
        Assert.Equal(200m, r.Pagos[Efectivo]);
    }

    [Fact]
    public void EfectivoQueSoloEsCambioDesaparece()
    {
        // The 20 in cash is all change, so cash is dropped from Pagos entirely.
        var r = Netear(100m, (Tarjeta, 100m), (Efectivo, 20m));
        Assert.Equal((20m, 0m), (r.Cambio, r.Saldo));
        Assert.Equal(new[] { Tarjeta }, r.Pagos.Keys);
        // Worked example: a note of 50 plus 100 cash on a total of 100 gives 50 change from cash.
        // Cash nets to 50 and the note is reported as credit.
        r = Netear(100m, (Nota, 50m), (Efectivo, 100m));
        Assert.Equal((50m, 50m, 50m), (r.Pagos[Efectivo], r.Cambio, r.Credito));
    }

    /// <summary>
    /// Card beyond the total cannot be returned as change, and cash alone must cover what the card
    /// leaves.
    /// </summary>
    [Theory]
    [InlineData(500, 0, 600, "supera el efectivo")]   // tarjeta de más: no hay efectivo para el cambio
    [InlineData(500, 400, 0, "no cubre")]
    public void RechazaPagosQueNoCuadran(decimal total, decimal efectivo, decimal tarjeta, string mensaje)
    {
        var e = Assert.Throws<ArgumentException>(() => Netear(total, (Efectivo, efectivo), (Tarjeta, tarjeta)));
        Assert.Contains(mensaje, e.Message);
    }

    [Fact]
    public void RechazaFormaDesconocida() =>
        Assert.Throws<ArgumentException>(() => Netear(10m, (99, 10m)));

    /// <summary>
    /// The note amount becomes Credito and stays as balance. A balance up to 0.05 still counts as
    /// SALDADA.
    /// </summary>
    [Theory]
    [InlineData(500, 200, 300, 200, "PARCIAL")]      // la nota no es monto percibido: queda saldo
    [InlineData(100, 100, 0, 100, "PENDIENTE")]      // solo nota de crédito
    [InlineData(100, 0.05, 99.95, 0.05, "SALDADA")]  // hasta 5 centavos cuenta como saldada
    [InlineData(100, 0.06, 99.94, 0.06, "PARCIAL")]
    public void LaNotaDeCreditoDejaSaldo(decimal total, decimal nota, decimal efectivo, decimal saldo, string estado)
    {
        var r = Netear(total, (Nota, nota), (Efectivo, efectivo));
        Assert.Equal((nota, saldo, estado), (r.Credito, r.Saldo, r.EstadoPago));
    }

    [Fact]
    public void NeteaEnCentavosRedondeandoLejosDeCero()
    {
        // 10.005 rounds to 10.01, so it covers the total exactly and leaves no change.
        var r = Netear(10.01m, (Efectivo, 10.005m));
        Assert.Equal((10.01m, 0m, "SALDADA"), (r.Recibido, r.Cambio, r.EstadoPago));
    }
}
