/*
 * Immutable client data record; RazonSocial and NivelPrecio default to null when the caller omits
 * them.
 */
namespace SytaNor.Core.Api;

public sealed record ClienteRemoto(
    long Id,
    string Nombre,
    string RncCedula,
    string Telefono,
    string Email,
    string Direccion,
    string TipoComprobante,
    bool Existente,
    string? RazonSocial = null,
    int? NivelPrecio = null
);
