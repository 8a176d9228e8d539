namespace SytaNor.Core.Ventas;

/// <summary>
/// Lo que registr&oacute; el turno: ventas, formas de pago y movimientos de caja.
/// Sirve para cuadrar la caja contra lo esperado.
/// </summary>
public sealed record ResumenTurno(
    Turno Turno,
    int Ventas,
    decimal TotalVendido,
    decimal Itbis,
    IReadOnlyList<(string Codigo, string Etiqueta, decimal Monto)> PorFormaPago,
    decimal EfectivoVentas,
    decimal Ingresos,
    decimal Egresos,
    decimal Retiros,
    int Devoluciones = 0,
    decimal TotalDevuelto = 0m,
    decimal DevolucionesEfectivo = 0m,
    /// <summary>
    /// Efectivo de ventas a cr&eacute;dito que ya cobr&oacute; este turno. Entr&oacute; a la caja, as&iacute;
    /// que suma al arqueo.
    /// </summary>
    decimal Cobros = 0m,
    /// <summary>Total cobrado con tarjeta, por marca. No suma al arqueo.
    /// Nulo donde no se consulta.</summary>
    IReadOnlyList<(string Marca, decimal Monto)>? PorTarjeta = null
)
{
    /// <summary>El conteo esperado al cerrar: fondo + ventas en efectivo + los cobros de
    /// cr&eacute;dito + ingresos &minus; egresos &minus; retiros &minus;
    /// devoluciones en efectivo.</summary>
    public decimal Esperado => Turno.Fondo + EfectivoVentas + Ingresos + Cobros - Egresos - Retiros - DevolucionesEfectivo;
}
