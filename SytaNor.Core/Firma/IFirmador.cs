using System.Text.Json.Nodes;

namespace SytaNor.Core.Firma;

/// <summary>
/// Values are taken as they come in the process reply. MontoTotal and FechaHoraFirma stay strings
/// and are not parsed.
/// </summary>
public sealed record ResultadoFirma(
    string Xml,
    string CodigoSeguridad,
    string FechaHoraFirma,
    string UrlQr,
    bool EsResumen,
    string MontoTotal);

/// <summary>
/// Firmador local de e-CF (contrato del proceso de firma, ver
/// <c>docs/FIRMA-DE-FACTURAS.md</c>). El certificado PKCS#12 y su
/// contraseña se guardan solo en memoria de proceso.
/// </summary>
// Puerto del Firmador: firma los documentos con el certificado cargado.
public interface IFirmador
{
    bool CertificadoCargado { get; }

    /// <summary>Olvida el certificado en memoria (seguridad al cerrar la sesión).</summary>
    void OlvidarCertificado();

    /// <summary>Revisa que el firmador esté sano y con certificado.</summary>
    /// <remarks>Returns a raw JsonObject, so its fields carry no typed contract here.</remarks>
    Task<JsonObject> SaludAsync(CancellationToken ct = default);

    /// <summary>Carga un P12 en el proceso de firma y lo memoriza.</summary>
    // Carga el certificado P12 con su passphrase.
    Task CargarAsync(string p12Base64, string passphrase, CancellationToken ct = default);

    /// <summary>
    /// In FirmadorProceso, errors reported by the process surface as FirmadorException carrying its
    /// error code.
    /// </summary>
    Task<ResultadoFirma> FirmarAsync(SolicitudFirma solicitud, CancellationToken ct = default);
}
