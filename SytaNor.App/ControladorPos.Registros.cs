/*
 * Declares records nested in the point-of-sale controller for a changed product price and for the
 * furniture business settings. PrecioCambiado holds a product, its new and original prices, a
 * supervisor id and a name, all set only at initialization. ConfigMueb groups rates, day counts
 * and flags with an optional store list, and finds a store by id through Tienda.
 */
using SytaNor.Core.Api;
using SytaNor.Core.Sincronizacion;
using SytaNor.Core.Ventas;
using SytaNor.Datos;
using SytaNor.Impresion;
using SytaNor.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SytaNor.App;

internal sealed partial class ControladorPos
{
    private sealed partial record PrecioCambiado
    {
        /// <summary>
        /// These private fields back the init-only properties below, so values can be set only in
        /// an object initializer or a with-expression.
        /// </summary>
        private ProductoLocal _producto;
        private decimal _precio, _original;
        private long _supervisorId;
        private string _nombre;

        public ProductoLocal Producto { get => _producto; init => _producto = value; }

        public decimal Precio { get => _precio; init => _precio = value; }

        public decimal Original { get => _original; init => _original = value; }

        public long SupervisorId { get => _supervisorId; init => _supervisorId = value; }

        public string Nombre { get => _nombre; init => _nombre = value; }

        /// <summary>
        /// The out parameters fix the positional order, as in var (p, precio, original, sup,
        /// nombre) = cambio.
        /// </summary>
        public void Deconstruct(out ProductoLocal Producto, out decimal Precio, out decimal Original, out long SupervisorId, out string Nombre)
        {
            Producto = this.Producto;
            Precio = this.Precio;
            Original = this.Original;
            SupervisorId = this.SupervisorId;
            Nombre = this.Nombre;
        }
    }

    /// <summary>
    /// Datos de una tienda del negocio de muebles.
    /// </summary>
    internal sealed record TiendaMueb(long Id, string Nombre, string Direccion, string Telefono);

    /// <summary>
    /// Parámetros del negocio de muebles, con sus tiendas y el almacén opcional.
    /// </summary>
    internal sealed record ConfigMueb(
        decimal MoraPct,
        int DiasGracia,
        int NivelPlazos,
        int VenceSeparado,
        bool CreditoRequerido,
        List<TiendaMueb>? Tiendas = null,
        long? AlmacenId = null)
    {
        /// <summary>
        /// A null id or a null Tiendas list gives null, and when ids repeat the first matching
        /// store is returned.
        /// </summary>
        public TiendaMueb? Tienda(long? id) => id is null ? null : Tiendas?.FirstOrDefault(t => t.Id == id);
    }
}
