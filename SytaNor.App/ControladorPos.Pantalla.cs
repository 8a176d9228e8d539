using System.Text.Json;
using SytaNor.Core.Utilidades;
using SytaNor.Core.Ventas;
using SytaNor.Impresion;
using SytaNor.Windows;

namespace SytaNor.App;

internal sealed partial class ControladorPos
{
    private sealed partial record LineaPantalla(long? ProductoId, decimal Cantidad, decimal DescuentoPct,
        string? Descripcion, decimal? Precio, decimal? ImpuestoPct, long? PresentacionId = null, int? Nivel = null,
        decimal? Monto = null, decimal? Peso = null, decimal? TotalBalanza = null, bool EnOferta = false);

    /// <summary>
    /// Lineas, Pagos and Referencias are nullable, so a request may arrive without them. Uuid, Tipo
    /// and Tarjetas default to null and can be left out.
    /// </summary>
    private sealed record SolicitudPantalla(List<LineaPantalla>? Lineas, decimal DescuentoGlobalPct, long? ClienteId,
        Dictionary<long, decimal>? Pagos, Dictionary<long, string>? Referencias, string? Uuid = null, string? Tipo = null,
        List<PagoTarjeta>? Tarjetas = null);
    private sealed record LineaDev(int Linea, decimal Cantidad);

    /// <summary>
    /// TipoNota defaults to null and can be left out.
    /// </summary>
    private sealed record SolicitudDevPantalla(string? Encf, List<LineaDev>? Lineas, string? Motivo,
        string? Reembolso, string? Referencia, string? TipoNota = null);

    private sealed record AbonoPantalla(string? Uuid, long FacturaId, decimal Monto, string? Encf = null);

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

    /// <summary>El usuario que entró con su PIN y lo que su perfil le deja hacer; se manda a la página.</summary>
    private sealed record Cajero(long Id, string Nombre, bool Supervisor, HashSet<string>? permisos)
    {
        /// <summary>El supervisor puede todo; los demás, lo que traiga su perfil.</summary>
        public bool Puede(string permiso) => Supervisor || permisos?.Contains(permiso) == true;

        /// <summary>Una pantalla se abre con el permiso que la cubre en <see cref="Pantallas"/>.</summary>
        public bool PuedePantalla(string pantalla) =>
            Supervisor || (Pantallas.TryGetValue(pantalla, out var permiso) && Puede(permiso));
    }
}

/// <summary>La acción necesita el PIN de un supervisor: la página lo pide y la repite con la autorización.</summary>
sealed class RequiereSupervisorException(string accion, string mensaje) : Exception(mensaje)
{
    /// <summary>Qué se autoriza (DEVOLUCION, DESCUENTO, GAVETA, PRECIO, INVENTARIO o PANTALLA).</summary>
    public string Accion { get; } = accion;
}
