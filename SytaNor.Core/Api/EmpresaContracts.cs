/*
 * Declares immutable positional records with value-based equality, carrying company, fiscal,
 * certificate, tax and payment-method data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaNor.Core.Api;

public sealed record EmpresaBootstrap(
    string Rnc,
    string RazonSocial,
    string? NombreComercial,
    string? Direccion,
    string? Telefono,
    string? Correo,
    string CodigoSucursal,
    string AmbienteFe,
    string? LogoUrl);

/// <summary>
/// Certificado can be null, so callers must check it before reading any certificate fields.
/// </summary>
public sealed record FiscalBootstrap(
    string Entorno,
    bool FirmaLocalDisponible,
    CertificadoCajaInfo? Certificado,
    int EcfPendientes,
    int EcfRechazados);

/// <summary>
/// Ambiente defaults to null when a caller omits it from the constructor.
/// </summary>
public sealed record CertificadoCajaInfo(
    string Serial,
    DateTimeOffset? Vence,
    DateTimeOffset? EntregadoEn,
    string LlaveHuella,
    string? Ambiente = null);

public sealed record ImpuestoDto(
    long Id,
    string Codigo,
    string Descripcion,
    decimal Porcentaje,
    string IndicadorFacturacion,
    string CategoriaDgii);

public sealed record FormaPagoDto(
    long Id,
    string Codigo,
    string Descripcion,
    string? Icono,
    bool IsActive,
    bool RequiereReferencia);
