/*
 * Nested immutable records form a response of a GrantId, a CertificadoInfo, an EmisorInfo, an Aad
 * string and a Sellado.
 */
using System;

namespace SytaNor.Core.Api
{
    public sealed record RespuestaCertificado(string GrantId, CertificadoInfo Certificado, EmisorInfo Emisor, string Aad, Sellado Sellado);
    /// <summary>
    /// Vence is nullable, so a certificate may lack an expiry.
    /// </summary>
    public sealed record CertificadoInfo(string Serial, DateTimeOffset? Vence);
    public sealed record EmisorInfo(string Rnc, string RazonSocial, string Ambiente);
}
