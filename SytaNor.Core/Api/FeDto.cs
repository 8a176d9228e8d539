/*
 * Immutable records: CajaBootstrap bundles a caja's settings and embeds an AlmacenRef.
 */
namespace SytaNor.Core.Api;

/// <summary>
/// Callers may omit the trailing arguments: DescuentoMaxCajero then defaults to null and every flag
/// to false.
/// </summary>
public sealed record CajaBootstrap(
    long Id,
    string Nombre,
    string Prefijo,
    int? DiasAutonomia,
    int? BloqueMinimo,
    AlmacenRef Almacen,
    decimal? DescuentoMaxCajero = null,
    bool CuadreEnOficina = false,
    bool PreferirSerieF = false,
    bool DetalleTarjetas = false,
    bool DesgloseEfectivo = false,
    bool CrearAlEscanear = false);

/// <summary>
/// Id is nullable, so a reference can carry only Nombre.
/// </summary>
public sealed record AlmacenRef(long? Id, string Nombre);
