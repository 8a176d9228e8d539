namespace SytaNor.Core.Api;

/// <summary>
/// Modelo de cliente tal cual lo devuelve el backend.
/// Coincide 1:1 con el backend <c>ClienteResponse</c>.
/// </summary>
public sealed record ClienteDto(
    long Id,
    string Nombre,
    string RncCedula,
    string Telefono,
    string Email,
    string Direccion,
    string TipoComprobante,
    decimal LimiteCredito,
    bool Activo,
    string? RazonSocial = null,
    int? NivelPrecio = null);
