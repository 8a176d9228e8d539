using System.Collections.Concurrent;

namespace SytaNor.Core.Ventas;

/// <summary>
/// Caso de uso de la caja OFFLINE: cobrar venta contra la base local, numerarla,
/// firmarla si es electrónica y devolver el VentaLocal listo para imprimir.
/// </summary>
public sealed partial class ServicioVenta
{
    private IAlmacenVentas _ventas; private readonly SytaNor.Core.Abstracciones.IAlmacenLocal _local;
    private readonly SytaNor.Core.Firma.IFirmador _firmador;
    private readonly Func<SytaNor.Core.Seguridad.ContenidoCertificado?> _abrirCertificado;
    private readonly TimeProvider _reloj;
    /// <summary>
    /// Volatile so that when Config() replaces the cache, other threads see the new pair without
    /// locking.
    /// </summary>
    private volatile ConfigLeida? _config;

    public ServicioVenta(IAlmacenVentas ventas, SytaNor.Core.Abstracciones.IAlmacenLocal local,
        SytaNor.Core.Firma.IFirmador firmador, Func<SytaNor.Core.Seguridad.ContenidoCertificado?> abrirCertificado,
        TimeProvider? reloj = null)
    { _ventas = ventas; _local = local; _firmador = firmador; _abrirCertificado = abrirCertificado; _reloj = reloj ?? TimeProvider.System; }

    /// <summary>Código de la forma de pago "nota de crédito".</summary>
    public const string CodigoNotaCredito = "06";

    /// <summary>
    /// Reservations keyed by sale uuid and upper-cased NCF, held only in memory. After a restart a
    /// note must be reserved again before it can pay.
    /// </summary>
    private readonly ConcurrentDictionary<(string Venta, string Ncf), decimal> _reservas = new();

    // Configuración por comercio, guardada en la configuración local de la caja.
    public const string ClaveElegirPrecio = "elegir_precio_linea"; // "1"/"0"
    /// <summary>
    /// These values are stored as text, and readers compare against the exact strings shown, so any
    /// other value reads as off, or as 0 for the ITBIS rate.
    /// </summary>
    public const string ClaveModoColmado = "modo_colmado"; // "1"/"0"
    public const string ClaveItbisVarias = "itbis_ventas_varias"; // "18"/"16"
    public const string ClaveBloquearSinExistencia = "bloquear_sin_existencia"; // "1"/"0"

}
