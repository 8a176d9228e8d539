namespace SytaNor.Core.Ventas;

/// <summary>Los datos que asigna el SQLite local junto con el número:
/// alcanzan para el Encf, el fCode y el vencimiento del rango.</summary>
public sealed record NumerosAsignados(
    string Encf, string Numero, string BloqueUuid, string VencimientoSecuencia);

/// <summary>Almacén local de la caja: turnos, movimientos, ventas,
/// devoluciones, firmas, productos y clientes.</summary>
public interface IAlmacenVentas
{
    Turno TurnoAbierto();
    void AbrirTurno(Turno t);
    /// <summary>
    /// contado may be null, but esperado must always be given.
    /// </summary>
    void CerrarTurno(string uuid, decimal? contado, decimal esperado);
    void RegistrarMovimiento(MovimientoCaja m);
    ResumenTurno Resumen(string turnoUuid, IReadOnlyCollection<FormaPagoCaja> formas);
    /// <summary>
    /// The sale is built inside the callback from the numbers the store assigns, so the builder
    /// gets the Encf and Numero before the sale exists.
    /// </summary>
    VentaLocal RegistrarVenta(string tipo, string prefijo, Func<NumerosAsignados, VentaLocal> armar);
    IReadOnlyDictionary<string, long> ComprobantesRestantes();
    /// <summary>Las notas de crédito toman su NCF del rango de su propio
    /// tipo (34 si no se indica otro) y se guardan con su propio prefijo,
    /// para mostrarlas y reimprimirlas sin mezclarlas con las ventas.</summary>
    DevolucionLocal RegistrarDevolucion(
        string prefijo, Func<NumerosAsignados, DevolucionLocal> armar,
        string tipo = Comprobantes.NotaElectronica);
    void GuardarFirmaDevolucion(string uuid, Firma.ResultadoFirma firma);
    DevolucionLocal? Devolucion(string uuid);
    IReadOnlyList<DevolucionLocal> DevolucionesPendientesDeFirma();
    IReadOnlyList<DevolucionLocal> DevolucionesDelTurno(string turnoUuid, int limite = 50);
    /// <summary>
    /// Takes either an Encf or a Numero, and returns null when nothing matches.
    /// </summary>
    FacturaOrigen? FacturaLocal(string encfONumero);

    /// <summary>Guarda la firma de una venta, asociada a su UUID.</summary>
    void GuardarFirma(string ventaUuid, Firma.ResultadoFirma firma);
    /// <summary>Las ventas cuya firma falta, a firmar más tarde.</summary>
    IReadOnlyList<VentaLocal> PendientesDeFirma();
    VentaLocal? Venta(string uuid);
    IReadOnlyList<VentaLocal> VentasDelTurno(string turnoUuid, int limite = 50);
    /// <summary>
    /// Rates are passed in by the caller on every product lookup rather than read by the store.
    /// </summary>
    IReadOnlyList<ProductoLocal> BuscarProductos(string texto, int limite,
        IReadOnlyDictionary<long, decimal> tasas);
    /// <summary>Busca por código exacto.</summary>
    ProductoLocal? ProductoPorCodigo(string codigo,
        IReadOnlyDictionary<long, decimal> tasas);
    ProductoLocal? Producto(long id, IReadOnlyDictionary<long, decimal> tasas);
    IReadOnlyList<ClienteLocal> BuscarClientes(string texto, int limite);
    ClienteLocal? Cliente(long id);

    /// <summary>De qué productos es un servicio: los que no se venden por
    /// unidades, y por tanto no llevan tarjeta de inventario.</summary>
    ISet<long> ProductosServicio(IEnumerable<long> ids);
}

/// <summary>No quedan NCF libres del tipo apuntado.</summary>
public sealed class SinComprobantesException(string tipo)
    : Exception($"No quedan comprobantes del tipo {tipo} en esta caja." +
        (tipo == Utilidades.TiposFactura.Consumo
            ? " Pida un rango nuevo a la tienda."
            : ""))
{
    /// <summary>
    /// Kept apart from the message so callers can tell which type ran out; only the Consumo type
    /// adds the hint to ask the store for a new range.
    /// </summary>
    public string Tipo { get; } = tipo;
}
