using System.Text.Json;
using SytaNor.Core.Utilidades;
using SytaNor.Core.Ventas;
using SytaNor.Impresion;
using SytaNor.Windows;

namespace SytaNor.App;

internal sealed partial class ControladorPos
{
    private sealed partial record LineaPantalla;

    /// <summary>
    /// Lineas, Pagos and Referencias are nullable, so a request may arrive without them. Uuid, Tipo
    /// and Tarjetas default to null and can be left out.
    /// </summary>
    private sealed record SolicitudPantalla(List<LineaPantalla>? Lineas, decimal DescuentoGlobalPct, long? ClienteId,
        Dictionary<long, decimal>? Pagos, Dictionary<long, string>? Referencias, string? Uuid = null, string? Tipo = null,
        List<PagoTarjeta>? Tarjetas = null);
    private sealed record LineaDev(int Indice, decimal Cantidad);

    /// <summary>
    /// TipoNota defaults to null and can be left out.
    /// </summary>
    private sealed record SolicitudDevPantalla(string? Encf, List<LineaDev>? Lineas, string? Motivo,
        string? Reembolso, string? Referencia, string? TipoNota = null);

    private sealed record AbonoPantalla(string? Uuid, long FacturaId, decimal Monto);

    /// <summary>
    /// ClienteId and FormaPagoId are not nullable, so they always carry a value. Abonos may be
    /// null.
    /// </summary>
    private sealed record SolicitudCobro(string? Uuid, long ClienteId, long FormaPagoId, string? Referencia,
        string? MovimientoUuid, List<AbonoPantalla>? Abonos);

    /// <summary>Cambio de precio pedido desde la pantalla, pendiente de la autorización del administrador.</summary>
    private sealed partial record PrecioCambiado
    {
        public PrecioCambiado(ProductoLocal Producto, decimal Precio, decimal Original, long SupervisorId,
            string? Nombre)
        {
            this.Producto = Producto;
            this.Precio = Precio;
            this.Original = Original;
            this.SupervisorId = SupervisorId;
            this.Nombre = Nombre;
        }
    }
}
