using SytaNor.Core.Abstracciones;

namespace SytaNor.Core.Servicios;

/// <summary>
/// Lo que la pantalla de la caja muestra sobre el servidor: a quién está vinculada, si el certificado sirve,
/// cuántos NCF sueltos quedan y cuándo se habló con el ERP por última vez.
/// </summary>
public sealed record EstadoCaja(
    bool Vinculada,
    string? Servidor,
    string? Caja,
    string? Empresa,
    string? Rnc,
    bool EnLinea,
    DateTimeOffset? UltimaSincronizacion,
    string? UltimoError,
    IReadOnlyDictionary<string, long> Catalogo,
    CertificadoResumen? Certificado,
    IReadOnlyList<BloqueNcf> Bloques,
    bool FirmaDisponibleEnServidor,
    int PorSubir = 0,
    string? ErrorSubida = null,
    bool Revocada = false);

/// <summary>
/// A null Vence skips the expiry warnings, while a null CertificadoResumen on a caja whose server
/// can sign raises the critical "no certificate" warning.
/// </summary>
public sealed record CertificadoResumen(string? Serial, DateTimeOffset? Vence, string? Ambiente, string? RazonSocial, bool Abre);
