using System.Text.Json.Nodes;

namespace SytaNor.Core.Firma;

// Puerto del Firmador: firma los documentos con el certificado cargado.
public interface IFirmador
{
    bool CertificadoCargado { get; }
    /// <summary>
    /// Returns a raw JsonObject, so its fields carry no typed contract here.
    /// </summary>
    Task<JsonObject> SaludAsync(CancellationToken ct = default);
    // Carga el certificado P12 con su passphrase.
    Task CargarAsync(string p12Base64, string passphrase, CancellationToken ct = default);
    Task<ResultadoFirma> FirmarAsync(SolicitudFirma s, CancellationToken ct = default);
}
