namespace SytaNor.Core.Api;

/// <summary>Resultado de aplicar un cobro contra el servidor.</summary>
public sealed record ResultadoCobro(
    string Uuid, string Recibo, string Fecha, ClienteRef Cliente, FormaPagoRef FormaPago,
    string Referencia, decimal Total, MovimientoCobro Movimiento, List<AbonoAplicado> Abonos);
