namespace SytaNor.Core.Ventas;

/// <summary>
/// Representa un cliente del catálogo local, sincronizado desde el bridge.
/// Se usa para buscar y seleccionar el receptor de un comprobante electrónico.
/// </summary>
public sealed record ClienteLocal(
    long    Id,
    string  Nombre,
    string  RncCedula,
    string  TipoComprobante,
    string? RazonSocial  = null,
    int?    NivelPrecio  = null)
{
    /// <summary>Indica si el cliente tiene identificación fiscal válida (no es el genérico).</summary>
    public bool EsContribuyente => RncCedula is { Length: >= 9 } rnc && rnc != "999999999";

    /// <summary>Nombre para usar como receptor en el XML (prioriza razón social).</summary>
    public string NombreFiscal => string.IsNullOrWhiteSpace(RazonSocial)
        ? Nombre
        : RazonSocial;

    /// <summary>Nombre comercial cuando el RNC tiene denominación fiscal distinta al nombre corto.</summary>
    public string? NombreComercial => NombreFiscal != Nombre ? Nombre : null;

    /// <summary>
    /// True si fue creado en caja y todavía no se confirmó en el ERP.
    /// Los creados offline llevan un Id local negativo hasta que una venta los
    /// reconcilia; solo se crean en caja (nunca en bridge.js), por eso Id&lt;0
    /// identifica unívocamente un cliente aún provisional.
    /// </summary>
    public bool CreadoEnCaja => Id < 0;
}
