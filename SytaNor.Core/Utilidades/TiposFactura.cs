namespace SytaNor.Core.Utilidades;

/// <summary>Códigos de tipo de comprobante con un uso propio en la caja.</summary>
public static class TiposFactura
{
    /// <summary>Consumo (e-CF 32): el tipo que la caja vigila siempre y pide por rango a la tienda.</summary>
    public const string Consumo = "32";
}
