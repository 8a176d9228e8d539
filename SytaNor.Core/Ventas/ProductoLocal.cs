namespace SytaNor.Core.Ventas;

/// <summary>
/// Representa un producto disponible para la venta.
/// ImpuestoPct se expresa en % entero: 18 = 18 %.
/// EsPesado = true indica que el precio es por kg.
/// Stock = null cuando el producto no lleva control de inventario.
/// Precio2 y Precio3 son los precios alternativos de mayoreo (niveles 2 y 3);
/// cuando no se asigna, el mayoreo cae al precio base.
/// Presentaciones son las presentaciones alternativas del producto (caja,
/// six-pack, pacas…) en caché.
/// </summary>
public sealed record ProductoLocal(
    long                Id,
    string              Codigo,
    string              Descripcion,
    decimal             Precio,
    decimal             ImpuestoPct,
    bool                EsPesado,
    decimal?            Stock,
    bool                ControlaStock,
    string              ImagenUrl,
    decimal?            Precio2      = null,
    decimal?            Precio3      = null,
    IReadOnlyList<PresentacionLocal>? Presentaciones = null)
{
    /// <summary>
    /// Presentación con la que se vendió este ítem. null = unidad base.
    /// Se recuerda hasta el cobro para grabar la venta con su relación a la
    /// presentación, y así el envase devuelto al confirmar la salida la revierte
    /// multiplicando el factor.
    /// </summary>
    public long? PresentacionElegida { get; init; }

    /// <summary>
    /// Precio que rige en un nivel de precio: 1 = base (Precio),
    /// 2 = Precio2 y 3 = Precio3 cuando están asignados. Si un nivel no tiene
    /// precio propio (ausente o ≤ 0) cae a Precio.
    /// </summary>
    public decimal PrecioNivel(int nivel) => nivel switch
    {
        2 when Precio2 is > 0 => Precio2.Value,
        3 when Precio3 is > 0 => Precio3.Value,
        _                     => Precio,
    };
}
