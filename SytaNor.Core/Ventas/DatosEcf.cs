namespace SytaNor.Core.Ventas;

/// <summary>Datos que exige el XML e-CF de la DGII para una venta.</summary>
public sealed record DatosEcf(
    string Encf,
    DateOnly FechaEmision,
    string RncEmisor,
    string RazonSocialEmisor,
    string DireccionEmisor,
    string RncComprador,
    string NombreComprador,
    TotalesVenta Totales,
    bool EsCredito,
    string FechaVencimientoSecuencia,
    string TipoIngresos = "01",
    ISet<long>? Servicios = null
);
