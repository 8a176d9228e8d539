using System.Text.Json.Nodes;

namespace SytaNor.Core.Firma;

/// <summary>Documento a firmar (e-CF en JSON) con sus reglas de negocio.</summary>
/// <param name="EcfType">31 crédito fiscal, 32 consumo, 34 nota de crédito.</param>
/// <param name="VencimientoSecuencia">yyyy-MM-dd (o siempre "" si la DGII así lo dispone).</param>
public sealed record SolicitudFirma(
    int EcfType,
    string Encf,
    string Rnc,
    string RazonSocial,
    string Ambiente,
    string VencimientoSecuencia,
    JsonObject Documento);
