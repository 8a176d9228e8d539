// Stands in for the K-ERP server: the company's signing certificate (a self-signed one it makes with
// BouncyCastle) sealed for the till's key, and the loans of NCF blocks from the authorised ranges.
using System.Globalization;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;

namespace SytaNor.KErp;

public sealed partial class ServidorKErp
{
    /// <summary>
    /// Sella el .p12 de la empresa para la llave pública de la caja: la llave AES-256 va con
    /// RSA-OAEP-SHA256 y el contenido con AES-GCM (iv de 12, etiqueta de 16) usando el PEM recibido como AAD.
    /// </summary>
    [Ruta("POST", "certificado")]
    object Certificado(Peticion p)
    {
        if (!Bool(_datos["fiscal"]?["firma_local_disponible"]))
            throw new ErrorKErp(409, "SIN_FIRMA_LOCAL", "La empresa no tiene firma local en las cajas.");
        var pem = Txt(p.Cuerpo?["llave_publica_pem"]);
        RsaKeyParameters? llave = null;
        try { if (pem is not null) llave = new PemReader(new StringReader(pem)).ReadObject() as RsaKeyParameters; }
        catch (Exception) { }
        if (llave is null || llave.IsPrivate)
            throw new ErrorKErp(400, "LLAVE_INVALIDA", "llave_publica_pem no es una llave pública RSA en PEM.");

        var c = Estado.Certificado ??= CrearCertificado();
        var empresa = _datos["empresa"]!;
        var rnc = Txt(empresa["rnc"]);
        var claro = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            rnc, certificateId = c.Id, serialNumber = c.Serial,
            validTo = c.Vence.ToString("O", CultureInfo.InvariantCulture), p12 = c.P12, passphrase = c.Clave,
        }));
        var (cek, iv) = (Azar(32), Azar(12));
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(true, new AeadParameters(new KeyParameter(cek), 128, iv, Encoding.UTF8.GetBytes(pem!)));
        var salida = new byte[gcm.GetOutputSize(claro.Length)];
        gcm.DoFinal(salida, gcm.ProcessBytes(claro, 0, claro.Length, salida, 0));
        var oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
        oaep.Init(true, new ParametersWithRandom(llave, Aleatorio));

        p.Dispositivo.LlaveHuella = Huella(pem!);
        p.Dispositivo.CertificadoEntregadoEn = Ahora();
        return new
        {
            grant_id = Guid.NewGuid().ToString(),
            certificado = new { serial = c.Serial, vence = c.Vence },
            emisor = new { rnc, razon_social = Txt(empresa["razon_social"]), ambiente = Txt(empresa["ambiente_fe"]) },
            aad = pem,
            sellado = new
            {
                alg = "RSA-OAEP-256+A256GCM",
                wrappedKey = Convert.ToBase64String(oaep.ProcessBlock(cek, 0, cek.Length)),
                iv = Convert.ToBase64String(iv),
                tag = Convert.ToBase64String(salida.Skip(claro.Length).ToArray()),
                ciphertext = Convert.ToBase64String(salida.Take(claro.Length).ToArray()),
            },
        };
    }

    /// <summary>Huella de la llave como la calcula la caja: SHA-256 en hex minúscula del PEM sin espacios.</summary>
    static string Huella(string pem) => Convert.ToHexString(System.Security.Cryptography.SHA256.Create()
        .ComputeHash(Encoding.UTF8.GetBytes(new string(pem.Where(ch => !char.IsWhiteSpace(ch)).ToArray())))).ToLowerInvariant();

    /// <summary>Certificado autofirmado RSA-2048 a nombre de la empresa (su RNC como SERIALNUMBER), en PKCS#12.</summary>
    CertificadoEmpresa CrearCertificado()
    {
        var empresa = _datos["empresa"]!;
        var gen = new RsaKeyPairGenerator();
        gen.Init(new KeyGenerationParameters(Aleatorio, 2048));
        var par = gen.GenerateKeyPair();
        var nombre = new X509Name(
            new List<Org.BouncyCastle.Asn1.DerObjectIdentifier> { X509Name.CN, X509Name.SerialNumber, X509Name.O, X509Name.C },
            new List<string> { Txt(empresa["razon_social"])!, Txt(empresa["rnc"])!, Txt(empresa["razon_social"])!, "DO" });
        var serie = new BigInteger(64, Aleatorio).Add(BigInteger.One);
        var desde = DateTime.UtcNow.Date.AddDays(-1);
        var g = new X509V3CertificateGenerator();
        g.SetSerialNumber(serie);
        g.SetIssuerDN(nombre);
        g.SetSubjectDN(nombre);
        g.SetNotBefore(desde);
        g.SetNotAfter(desde.AddYears(2));
        g.SetPublicKey(par.Public);
        g.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
        var cert = g.Generate(new Asn1SignatureFactory("SHA256WITHRSA", par.Private, Aleatorio));

        var almacen = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
        almacen.SetKeyEntry("firma", new AsymmetricKeyEntry(par.Private), [new X509CertificateEntry(cert)]);
        var clave = Convert.ToBase64String(Azar(18));
        using var ms = new MemoryStream();
        almacen.Save(ms, clave.ToCharArray(), Aleatorio);
        return new CertificadoEmpresa
        {
            Id = Convert.ToHexString(System.Security.Cryptography.SHA1.Create().ComputeHash(cert.GetEncoded())),
            Serial = serie.ToString(16).ToUpperInvariant(),
            Vence = new DateTimeOffset(desde.AddYears(2), TimeSpan.Zero),
            P12 = Convert.ToBase64String(ms.ToArray()), Clave = clave,
        };
    }

    /// <summary>
    /// Por cada tipo pedido devuelve los bloques vigentes del equipo y presta uno nuevo (del tamaño
    /// <c>bloque_minimo</c> de la caja) cuando a esos les queda menos de la quinta parte de un bloque.
    /// Lo consumido se sabe por lo que la caja subió.
    /// </summary>
    [Ruta("POST", "ncf/prestamos")]
    object Prestamos(Peticion p)
    {
        var d = p.Dispositivo;
        var hoy = Hoy();
        var bloque = Math.Max(1, LngN(Caja(d.CajaId)["bloque_minimo"]) ?? 50);
        var prestamos = new List<Prestamo>();
        var sinRango = new List<string>();
        foreach (var tipo in (p.Cuerpo?["tipos"] as System.Text.Json.Nodes.JsonArray ?? []).Select(Txt).OfType<string>().Distinct())
        {
            var vigentes = Estado.Prestamos.Where(x => x.Dispositivo == d.Uuid && x.Codigo == tipo
                && (x.ConsumidoHasta ?? x.Desde - 1) < x.Hasta && !Vencido(x.Vence, hoy)).ToList();
            if (vigentes.Sum(x => x.Hasta - (x.ConsumidoHasta ?? x.Desde - 1)) < Math.Max(1, bloque / 5)
                && Prestar(d, tipo, bloque, hoy) is { } nuevo)
                vigentes.Add(nuevo);
            if (vigentes.Count == 0) sinRango.Add(tipo);
            prestamos.AddRange(vigentes);
        }
        return new
        {
            prestamos = prestamos.Select(x => new
            {
                uuid = x.Uuid, tipo = x.Codigo.Length == 2 ? x.Codigo : x.Codigo.Substring(1),
                serie = x.Codigo.Length == 2 ? "E" : x.Codigo.Substring(0, 1),
                desde = x.Desde, hasta = x.Hasta, consumido_hasta = x.ConsumidoHasta,
                primero = Ncf(x.Codigo, x.Desde), ultimo = Ncf(x.Codigo, x.Hasta), fecha_vencimiento = x.Vence,
            }),
            sin_rango = sinRango,
        };
    }

    static bool Vencido(string? vence, string hoy) => vence is not null && string.CompareOrdinal(vence, hoy) < 0;

    static string Ncf(string codigo, long n) => codigo.Length == 2
        ? "E" + codigo + n.ToString("D10", CultureInfo.InvariantCulture)
        : codigo + n.ToString("D8", CultureInfo.InvariantCulture);

    /// <summary>El siguiente tramo sin prestar de un rango vigente del tipo; null si no queda.</summary>
    Prestamo? Prestar(Dispositivo d, string codigo, long bloque, string hoy)
    {
        foreach (var r in Lista("rangos").Where(r => Txt(r["codigo"]) == codigo && !Vencido(Txt(r["vence"]), hoy)))
        {
            long desde = Lng(r["desde"]), hasta = Lng(r["hasta"]);
            var siguiente = Estado.Prestamos.Where(x => x.Codigo == codigo && x.Desde >= desde && x.Desde <= hasta)
                .Select(x => x.Hasta + 1).DefaultIfEmpty(desde).Max();
            if (siguiente > hasta) continue;
            var nuevo = new Prestamo
            {
                Uuid = Guid.NewGuid().ToString(), Dispositivo = d.Uuid, Codigo = codigo,
                Desde = siguiente, Hasta = Math.Min(hasta, siguiente + bloque - 1), Vence = Txt(r["vence"]),
            };
            Estado.Prestamos.Add(nuevo);
            return nuevo;
        }
        return null;
    }

    /// <summary>
    /// Anota un comprobante emitido por la caja: debe caer en un bloque prestado a ese equipo y no
    /// estar ya usado por otro documento.
    /// </summary>
    void Consumir(Dispositivo d, string? encf, string uuid)
    {
        if (string.IsNullOrEmpty(encf)) return;
        var electronico = encf![0] == 'E' && encf.Length == 13;
        var codigo = electronico ? encf.Substring(1, 2) : encf.Length == 11 ? encf.Substring(0, 3) : null;
        if (codigo is null || !long.TryParse(encf.Substring(3), NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            throw new ErrorKErp(400, "NCF_INVALIDO", "Comprobante con formato inválido: " + encf);
        if (Documentos("ventas").Concat(Documentos("devoluciones")).Any(x => x.Key != uuid && Txt(x.Value.Datos["encf"]) == encf))
            throw new ErrorKErp(409, "NCF_DUPLICADO", $"El comprobante {encf} ya fue usado por otro documento.");
        var prestamo = Estado.Prestamos.FirstOrDefault(x => x.Dispositivo == d.Uuid && x.Codigo == codigo && x.Desde <= n && n <= x.Hasta)
            ?? throw new ErrorKErp(409, "NCF_NO_PRESTADO", $"El comprobante {encf} no está en un bloque prestado a esta caja.");
        prestamo.ConsumidoHasta = Math.Max(prestamo.ConsumidoHasta ?? 0, n);
    }
}
