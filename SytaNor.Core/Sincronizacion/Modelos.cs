namespace SytaNor.Core.Sincronizacion;

/// <summary>
/// Un cliente listo para subir.
/// </summary>
public sealed record ClienteSubida(
    string Uuid,
    string Nombre,
    string RncCedula,
    string Telefono,
    string Email,
    string Direccion,
    long? UserId,
    // Factura fiscal. Opcional: un pendiente sin el dato se sube sin él.
    string? TipoComprobante = null,
    string? RazonSocial = null);

/// <summary>
/// Apertura de turno lista para subir.
/// </summary>
public sealed record TurnoSubida(
    string Uuid, long UserId, DateTimeOffset AbiertoEn, decimal Fondo);

/// <summary>
/// Movimiento de caja listo para subir.
/// </summary>
public sealed record MovimientoSubida(
    string Uuid, string TurnoUuid, string Tipo,
    decimal Monto, string Descripcion, long UserId, DateTimeOffset Fecha);
