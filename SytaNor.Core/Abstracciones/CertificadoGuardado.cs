using SytaNor.Core.Api;

namespace SytaNor.Core.Abstracciones;

/// <summary>
/// Certificado guardado: datos sellados con su AAD, emisor, serial, vencimiento,
/// huella de la llave y fecha de recepción. Inmutable.
/// </summary>
public sealed record CertificadoGuardado(
    Sellado Sellado,
    string Aad,
    EmisorInfo Emisor,
    string? Serial,
    DateTimeOffset? Vence,
    string HuellaLlave,
    DateTimeOffset RecibidoEn);
