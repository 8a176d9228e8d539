namespace SytaNor.Core.Ventas;

/// <summary>
/// Registro local del pago con tarjeta: qué tarjeta se usó (Id del cat_tarjeta en
/// el ERP), la forma de pago de la venta que se vincula y el monto cobrado.
/// El comercio cobra un recargo en función de la tarjeta y forma de pago; este
/// campo permite buscar el porcentaje en upp_impuesto_aplicado_tarjeta.
/// </summary>
public sealed record PagoTarjeta(
    long    TarjetaId,
    string  Nombre,
    long    FormaPagoId,
    decimal Monto,
    string? Referencia = null);
