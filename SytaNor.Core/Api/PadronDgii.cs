namespace SytaNor.Core.Api;

/// <summary>Registro del padrón público DGII.</summary>
public sealed record PadronDgii(
    string RncCedula,
    string RazonSocial,
    string NombreComercial,
    string Estado
);
