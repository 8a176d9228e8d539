namespace SytaNor.Core.Ventas;

/// <summary>Un producto agregado al carrito: describe la venta, no calcula nada.</summary>
public sealed record LineaCarrito(
    long? ProductoId,
    string Descripcion,
    decimal Precio,
    decimal Cantidad,
    decimal DescuentoPct,
    decimal ImpuestoPct,
    // UnidadMedida: 43 = unidad, 44 = peso (se vende por gramos).
    int UnidadMedida = 43,
    // Presentación: producto matriz + presentación de venta.
    // Con presentación (Factor), Cantidad son unidades de la
    // presentación — p. ej. 3 Cajas de 12 — y el inventario descuenta
    // Cantidad*Factor bases (=36). Sin presentación: Factor=1, comportamiento
    // de siempre.
    long? PresentacionId = null,
    string? Presentacion = null,
    decimal Factor = 1m)
{
    /// <summary>
    /// The presentation is shown in parentheses only when it is set, so "Agua" with "Caja" reads
    /// "Agua (Caja)". With no presentation the plain description is kept.
    /// </summary>
    public string DescripcionVista => string.IsNullOrEmpty(Presentacion)
        ? Descripcion : $"{Descripcion} ({Presentacion})";
}
