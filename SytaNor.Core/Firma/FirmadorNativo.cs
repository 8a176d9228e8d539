using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SytaNor.Core.Firma;

/// <summary>
/// Firmador XML-DSig de e-CF <see cref="IFirmador"/> en .NET: serializa el <c>ECF</c> (JSON) a XML,
/// lo firma con RSA-SHA256 (firma envuelta, C14N) con el certificado en X509Data/X509Certificate (DER)
/// y arma la URL del QR de consulta de la DGII.
/// </summary>
public sealed class FirmadorNativo : IFirmador, IDisposable
{
    private const string NsDsig = "http://www.w3.org/2000/09/xmldsig#";
    private const string AlgC14n = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
    private const string AlgRsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
    private const string AlgEnveloped = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";
    private const string AlgSha256 = "http://www.w3.org/2001/04/xmlenc#sha256";

    /// <summary>Bajo este MontoTotal el QR del E32 apunta a la consulta de resumen.</summary>
    private const decimal LimiteResumen = 250_000m;

    /// <summary>Tipos que no llevan FechaVencimientoSecuencia: E32 y E34.</summary>
    private static readonly HashSet<int> SinVencimiento = [32, 34];

    /// <summary>Ambiente de despliegue → sufijo de la ruta del QR.</summary>
    private static readonly Dictionary<string, string> Ambientes = new(StringComparer.Ordinal)
    {
        ["TEST"] = "TesteCF",
        ["CERT"] = "CerteCF",
        ["PROD"] = "eCF",
    };

    private readonly TimeProvider _reloj;
    private readonly object _bloqueo = new();

    private RSA? _llave;
    private X509Certificate2? _cert;

    public FirmadorNativo(TimeProvider? reloj = null)
    {
        _reloj = reloj ?? TimeProvider.System;
    }

    public bool CertificadoCargado => _llave is not null;

    /// <summary>
    /// Solo para diagnóstico: fuerza el lector portable de .p12 (aunque la plataforma tenga el del SO).
    /// <em>No afecta el comportamiento normal</em>: en operación el lector del SO se usa siempre que exista.
    /// </summary>
    public static bool UsarLectorPortable { get; set; }

    public Task<JsonObject> SaludAsync(CancellationToken ct = default)
    {
        // Read under the lock so that a concurrent Descargar cannot dispose the certificate
        // mid-read.
        lock (_bloqueo)
        {
            return Task.FromResult(new JsonObject
            {
                ["version"] = "nativo-1.0.0",
                ["dgiiEcf"] = "1.10.0",
                ["certificado"] = _cert is null ? null : new JsonObject
                {
                    ["serialNumber"] = _cert.SerialNumber.ToLowerInvariant(),
                    ["validTo"] = _cert.NotAfter.ToUniversalTime().ToString(
                        "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                },
            });
        }
    }

    /// <summary>
    /// Decodifica el .p12 (Base64) y carga la llave privada + el certificado sin persistirlos
    /// (X509KeyStorageFlags.EphemeralKeySet). Los errores salen como <c>FirmadorException</c>
    /// INVALID_CERTIFICATE.
    /// </summary>
    public Task CargarAsync(string p12Base64, string passphrase, CancellationToken ct = default)
    {
        X509Certificate2? cert;
        RSA? llave;
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(p12Base64);
        }
        catch (FormatException)
        {
            throw new FirmadorException("INVALID_CERTIFICATE",
                "No se pudo leer el .p12: archivo corrupto o clave incorrecta");
        }

        // Intento 1: lector del SO.
        try
        {
            // Throwing here sends control to the portable reader below, exactly as a rejection by
            // the OS reader would.
            if (UsarLectorPortable) throw new PlatformNotSupportedException("lector portable forzado");
            cert = X509CertificateLoader.LoadPkcs12Collection(
                       bytes,
                       passphrase,
                       X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet)
                   .Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey)
               ?? throw new FirmadorException("INVALID_CERTIFICATE",
                   "El .p12 no contiene llave privada y certificado");
            // This is null when the key is not RSA, and the check after the catch blocks then
            // rejects the certificate.
            llave = cert.GetRSAPrivateKey();
        }
        catch (FirmadorException)
        {
            throw;
        }
        catch (Exception)
        {
            // Intento 2: lector portable, para los .p12 que el lector del SO no acepta. Si tampoco este
            // lee el archivo: corrupto o clave incorrecta.
            try
            {
                var contenido = Pkcs12Portable.Leer(bytes, passphrase);
                cert = contenido.Certificado;
                llave = contenido.Llave;
            }
            catch (Exception)
            {
                throw new FirmadorException("INVALID_CERTIFICATE",
                    "No se pudo leer el .p12: archivo corrupto o clave incorrecta");
            }
        }

        if (llave is null)
            throw new FirmadorException("INVALID_CERTIFICATE",
                "El .p12 no contiene llave privada y certificado");

        // The key and certificate are swapped together under the lock, so readers never see one
        // from the old .p12 and one from the new.
        lock (_bloqueo)
        {
            _llave?.Dispose();
            _cert?.Dispose();
            _llave = llave;
            _cert = cert;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Suelta la llave y el certificado: el <c>.p12</c> no queda residente en memoria. Las firmas
    /// posteriores fallan con <c>FirmadorException(NO_CERTIFICATE)</c>; idempotente.
    /// </summary>
    public void OlvidarCertificado() => Descargar();

    public void Descargar()
    {
        lock (_bloqueo)
        {
            _llave?.Dispose();
            _cert?.Dispose();
            _llave = null;
            _cert = null;
        }
    }

    /// <summary>Equivalente a <see cref="Descargar"/>.</summary>
    public void Dispose() => Descargar();

    public Task<ResultadoFirma> FirmarAsync(SolicitudFirma s, CancellationToken ct = default)
    {
        RSA llave;
        X509Certificate2 cert;
        // Both references are taken under the same lock so they belong to the same load. Signing
        // then runs outside the lock.
        lock (_bloqueo)
        {
            llave = _llave
                    ?? throw new FirmadorException("NO_CERTIFICATE", "No hay certificado cargado en el firmador");
            cert = _cert!;
        }

        var ahora = _reloj.GetUtcNow();
        // Expiry is checked at signing time against the injected clock. An instant equal to
        // NotAfter already counts as expired.
        if (cert.NotAfter.ToUniversalTime() <= ahora.UtcDateTime)
            throw new FirmadorException("CERTIFICATE_EXPIRED", "El certificado digital está vencido");

        if (!Ambientes.TryGetValue(s.Ambiente, out string? amb))
            throw new FirmadorException("INVALID_REQUEST", "ambiente debe ser TEST, CERT o PROD");

        // A null date becomes "01-01-1970". Text that is not yyyy-MM-dd becomes the literal
        // "NaN-NaN-NaN". Either value is written only for types outside E32/E34.
        var vence = s.VencimientoSecuencia switch
        {
            null => "01-01-1970", // sin vencimiento en la solicitud
            var v when DateOnly.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                           DateTimeStyles.None, out var d) => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
            _ => "NaN-NaN-NaN", // como el JS (`vencimientoSecuencia.split('-').reverse().join('-')`)
        };

        var doc = ConstruirDocumento(s, vence, ahora);
        var monto = MontoTotal(doc);

        var sb = new StringBuilder();
        Escribir(sb, "ECF", doc["ECF"]);
        var ecf = sb.ToString();

        var firmado = Firmar(ecf, llave, cert);
        // The security code is the first 6 characters of the Base64 SignatureValue. Firmar always
        // writes that element, so it is never null here.
        var codigo = Texto(firmado, "SignatureValue")!.Substring(0, 6);
        var horaFirma = Texto(firmado, "FechaHoraFirma") ?? "";
        var fechaEmision = Texto(firmado, "FechaEmision") ?? "";

        // The summary QR applies only to E32 below 250,000. There the amount goes in JS Number
        // form (1500 gives "1500"), while the other branch uses "F2" (1500 gives "1500.00").
        var esResumen = s.Encf.StartsWith("E32", StringComparison.OrdinalIgnoreCase) && monto < (double)LimiteResumen;
        string qr;
        if (esResumen)
        {
            qr = $"https://fc.dgii.gov.do/{amb!.ToLowerInvariant()}/consultatimbrefc" +
                 $"?rncemisor={Uri(s.Rnc)}&encf={Uri(s.Encf)}" +
                 $"&montototal={Uri(NumeroJs(monto))}&codigoseguridad={Uri(codigo)}";
        }
        else
        {
            // Comprador: en E43/E47 no lleva el parámetro; en el resto va el RNCComprador tal como vino.
            var rncComp = doc["ECF"]?["Encabezado"]?["Comprador"]?["RNCComprador"] is JsonValue jv
                          && jv.TryGetValue<string>(out var t) ? t : "";
            // The buyer parameter is dropped when RNCComprador is missing or not a string, or when
            // the eNCF contains E43 or E47 anywhere.
            var incluyeComp = rncComp != "" && !s.Encf.Contains("E43", StringComparison.OrdinalIgnoreCase)
                                            && !s.Encf.Contains("E47", StringComparison.OrdinalIgnoreCase);
            qr = $"https://ecf.dgii.gov.do/{amb!.ToLowerInvariant()}/consultatimbre" +
                 $"?rncemisor={Uri(s.Rnc)}&" +
                 (incluyeComp ? "RncComprador=" + Uri(rncComp) + "&" : "") +
                 $"encf={Uri(s.Encf)}&fechaemision={Uri(fechaEmision)}" +
                 $"&montototal={Uri(monto.ToString("F2", CultureInfo.InvariantCulture))}" +
                 $"&fechafirma={Uri(horaFirma)}&codigoseguridad={Uri(codigo)}";
        }

        return Task.FromResult(new ResultadoFirma(firmado, codigo, horaFirma, qr, esResumen,
            monto.ToString("F2", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Arma el documento canónico <c>{ECF: {...}}</c> a partir del recibido: IdDoc y Emisor con sus campos
    /// forzados primero, el resto en el orden recibido, y FechaHoraFirma = ahora RD (-04:00) como último
    /// hijo del ECF.
    /// </summary>
    private static JsonObject ConstruirDocumento(SolicitudFirma s, string vence, DateTimeOffset ahora)
    {
        var raiz = s.Documento["ECF"] as JsonObject
                   ?? throw new FirmadorException("INVALID_DOCUMENT",
                       "El documento debe tener la forma { \"ECF\": { \"Encabezado\": {...}, \"DetallesItems\": {...} } }");
        // A node that already has a parent cannot be added to another JsonObject. That is why
        // every received value is DeepCloned into the new tree.
        var idDocOriginal = raiz["Encabezado"] is JsonObject e ? e["IdDoc"] : null;
        var emisorOriginal = raiz["Encabezado"] is JsonObject e2 ? e2["Emisor"] : null;
        if (idDocOriginal is not JsonObject idDoc || emisorOriginal is not JsonObject emisor)
            throw new FirmadorException("INVALID_DOCUMENT",
                "Faltan ECF.Encabezado.IdDoc y/o ECF.Encabezado.Emisor");
        if (raiz["DetallesItems"] is not JsonObject)
            throw new FirmadorException("INVALID_DOCUMENT", "Falta ECF.DetallesItems");

        var incluyeVencimiento = !SinVencimiento.Contains(s.EcfType);
        // Forzados en orden: TipoeCF, eNCF y, si el tipo lo lleva, FechaVencimientoSecuencia. En los tipos
        // sin vencimiento el campo recibido se quita.
        List<(string Nombre, JsonNode? Valor)> forzados =
        [
            ("TipoeCF", JsonValue.Create(s.EcfType)),
            ("eNCF", JsonValue.Create(s.Encf)),
        ];
        if (incluyeVencimiento)
            forzados.Add(("FechaVencimientoSecuencia", JsonValue.Create(vence)));
        // Forced keys win over received keys of the same name. Example: {eNCF, TipoeCF, Otro}
        // becomes {TipoeCF, eNCF, FechaVencimientoSecuencia, Otro}.
        var idDocCanon = PrimeroLosForzados(forzados, idDoc, incluyeVencimiento ? null : "FechaVencimientoSecuencia");

        // RazonSocialEmisor: la recibida; si falta, la de la solicitud.
        var razonEmisor = emisor["RazonSocialEmisor"]?.DeepClone()
                          ?? JsonValue.Create(s.RazonSocial);
        // Emisor = [RNCEmisor, RazonSocialEmisor, resto del recibido].
        var emisorCanon = Copiar(emisor);
        // FechaEmision si no vino = hoy RD en formato dd-MM-yyyy.
        if (emisorCanon["FechaEmision"] is null)
            emisorCanon["FechaEmision"] = HoraRd(ahora).ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        List<(string Nombre, JsonNode? Valor)> paresEmisor =
        [
            ("RNCEmisor", JsonValue.Create(s.Rnc)),
            ("RazonSocialEmisor", razonEmisor),
        ];
        var emisorOrdenado = PrimeroLosForzados(paresEmisor, emisorCanon, null);

        // Encabezado: IdDoc y Emisor canónicos en su sitio; el resto del recibido tal cual.
        var encabezadoCanon = new JsonObject();
        // The cast cannot fail because IdDoc was found inside a JsonObject Encabezado above.
        foreach (var (nombre, valor) in (JsonObject)raiz["Encabezado"]!)
            encabezadoCanon[nombre] = nombre switch
            {
                "IdDoc" => idDocCanon,
                "Emisor" => emisorOrdenado,
                _ => valor?.DeepClone(),
            };

        // ECF: los hijos recibidos en su orden (con el Encabezado canónico), sin FechaHoraFirma, que va al final.
        var ecfCanon = new JsonObject();
        foreach (var (nombre, valor) in raiz)
            if (nombre != "FechaHoraFirma")
                ecfCanon[nombre] = nombre == "Encabezado" ? encabezadoCanon : valor?.DeepClone();
        // Any FechaHoraFirma already in the document is replaced, and the new one is always the
        // last child of ECF.
        ecfCanon["FechaHoraFirma"] = HoraRd(ahora).ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);

        var ecfDoc = new JsonObject { ["ECF"] = ecfCanon };
        // Validates the amount before serialization, so a bad MontoTotal fails as INVALID_DOCUMENT
        // and never reaches signing.
        MontoTotal(ecfDoc); // INVALID_DOCUMENT si falta o no es válido
        return ecfDoc;
    }

    /// <summary>
    /// Los <paramref name="forzados"/> primero, en su orden; luego el resto del original en su orden, sin
    /// las claves ya puestas ni la de <paramref name="quitar"/>.
    /// </summary>
    private static JsonObject PrimeroLosForzados(
        List<(string Nombre, JsonNode? Valor)> forzados, JsonObject resto, string? quitar)
    {
        var salida = new JsonObject();
        foreach (var (nombre, valor) in forzados)
            salida[nombre] = valor;
        foreach (var (nombre, valor) in resto)
            if (nombre != quitar && !salida.ContainsKey(nombre))
                salida[nombre] = valor?.DeepClone();
        return salida;
    }

    /// <summary>Copia de un JsonObject (orden preservado, hijos clonados).</summary>
    private static JsonObject Copiar(JsonObject o)
    {
        var copia = new JsonObject();
        foreach (var (nombre, valor) in o)
            copia[nombre] = valor?.DeepClone();
        return copia;
    }

    /// <summary>Hora de Santo Domingo (UTC−4, RD sin DST) de un instante.</summary>
    private static DateTime HoraRd(DateTimeOffset t) =>
        t.ToOffset(TimeSpan.FromHours(-4)).DateTime;

    /// <summary>MontoTotal numérico (acepta también texto numérico). Falta o no numérico → INVALID_DOCUMENT.</summary>
    private static double MontoTotal(JsonObject doc)
    {
        var monto = doc["ECF"]?["Encabezado"]?["Totales"]?["MontoTotal"] switch
        {
            JsonValue v when v.GetValueKind() == System.Text.Json.JsonValueKind.String =>
                NumeroDeTexto(v.GetValue<string>()),
            JsonValue v when v.GetValueKind() == System.Text.Json.JsonValueKind.Number => double.Parse(
                v.ToJsonString(), CultureInfo.InvariantCulture),
            // Cualquier otro valor (true, [], {}) cuenta como ausente.
            _ => null,
        };
        // NaN, infinities and negative values are rejected, as well as absent or non-numeric
        // values.
        if (monto is null || double.IsNaN(monto.Value) || double.IsInfinity(monto.Value) || monto.Value < 0)
            throw new FirmadorException("INVALID_DOCUMENT",
                "ECF.Encabezado.Totales.MontoTotal es requerido y debe ser un número ≥ 0");
        return monto.Value;
    }

    /// <summary>
    /// Número del JS (<c>!isNaN(Number(v))</c>) sobre texto: acepta espacios, signo y notación
    /// científica; null si no es numérico (NaN).
    /// </summary>
    private static double? NumeroDeTexto(string t)
    {
        t = t.Trim();
        // Whitespace-only text, including the empty string, counts as 0, not as missing.
        if (t == "") return 0; // Number('') = 0 en JS.
        return double.TryParse(t,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture,
            out var n)
            ? n
            : null;
    }

    /// <summary>
    /// Serializa un nodo a XML sin declaración: las listas repiten la etiqueta, los objetos anidan y las
    /// hojas vacías o de solo espacios van como <c>&lt;x/&gt;</c>.
    /// </summary>
    private static void Escribir(StringBuilder sb, string nombre, JsonNode? valor)
    {
        // Keys starting with '_' are rejected at any depth, including inside arrays.
        if (nombre.StartsWith('_'))
            throw new FirmadorException("INVALID_DOCUMENT", "Clave no soportada en el documento: " + nombre);
        switch (valor)
        {
            // Arrays repeat the tag. Example: {"Item":[a,b]} gives <Item>a</Item><Item>b</Item>.
            // An empty array writes nothing at all.
            case JsonArray a:
                foreach (var el in a)
                    if (el is JsonArray)
                        throw new FirmadorException("INVALID_DOCUMENT",
                            "Lista dentro de lista en " + nombre + ": no es un e-CF válido.");
                    else
                        Escribir(sb, nombre, el);
                return;
            case JsonObject o:
            {
                var hijos = new StringBuilder();
                foreach (var (nombreHijo, valorHijo) in o)
                    Escribir(hijos, nombreHijo, valorHijo);
                // Sin hijos: etiqueta vacía.
                if (hijos.Length == 0) sb.Append('<').Append(nombre).Append("/>");
                else sb.Append('<').Append(nombre).Append('>').Append(hijos).Append("</").Append(nombre).Append('>');
                return;
            }
            default:
            {
                var txt = TextoDe(valor);
                // Empty text, null and whitespace-only strings all become <x/>, because All is
                // true on an empty string.
                if (txt.All(EsEspacioJs)) sb.Append('<').Append(nombre).Append("/>");
                else sb.Append('<').Append(nombre).Append('>').Append(Escapar(txt)).Append("</").Append(nombre).Append('>');
                return;
            }
        }
    }

    // Espacio en blanco como en JS: caracteres de control de espacio, separadores Unicode Zs, LS/PS y BOM.
    private static bool EsEspacioJs(char c) =>
        c is '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00A0' or '\u1680' or '\u2028'
           or '\u2029' or '\u202F' or '\u205F' or '\u3000' or '\uFEFF'
           or (>= '\u2000' and <= '\u200A');

    /// <summary>Valor textual como el JS: número → JS Number; true/false → "true"/"false"; resto → "".</summary>
    private static string TextoDe(JsonNode? v) => v switch
    {
        JsonValue j => j.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String => j.GetValue<string>(),
            System.Text.Json.JsonValueKind.Number =>
                NumeroJs(double.Parse(j.ToJsonString(), CultureInfo.InvariantCulture)),
            System.Text.Json.JsonValueKind.True => "true",
            System.Text.Json.JsonValueKind.False => "false",
            _ => "",
        },
        // `null` en el documento: texto vacío.
        _ => "",
    };

    /// <summary>Escape de texto: &amp; primero, luego &lt; y &gt;.</summary>
    private static string Escapar(string t) =>
        t.Replace("&amp;", "&").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Representación como texto de un Number de JS: notación fija si el exponente decimal está en
    /// (−6, 21], exponencial fuera (p.ej. «4e+22»).
    /// </summary>
    public static string NumeroJs(double d)
    {
        if (double.IsNaN(d)) return "NaN";
        if (double.IsInfinity(d)) return d > 0 ? "Infinity" : "-Infinity";
        if (d == 0) return "0";

        var signo = d < 0 ? "-" : "";
        var ad = Math.Abs(d);

        // Extrae los dígitos significativos y el exponente del formato "R".
        var partes = ad.ToString("R", CultureInfo.InvariantCulture).Split('E');
        var mant = partes[0];
        var exp10 = partes.Length > 1 ? int.Parse(partes[1], CultureInfo.InvariantCulture) : 0;
        var punto = mant.IndexOf('.');
        var enteros = punto < 0 ? mant : mant[..punto];
        var frac = punto < 0 ? "" : mant[(punto + 1)..];
        var digitos = (enteros + frac).TrimStart('0');
        var ceros = (enteros + frac).Length - (enteros + frac).TrimStart('0').Length;
        // Example: 1234.5 has enteros "1234", frac "5", ceros 0 and exp10 0, so entero is 4 and
        // the output is "1234.5". 0.5 has one leading zero, so entero is 0 and the output is
        // "0.5".
        var entero = enteros.Length - ceros + exp10; // valor = 0.<digitos> × 10^entero
        digitos = digitos.TrimEnd('0'); // Sin ceros finales.
        if (digitos == "") return "0";

        string cuerpo;
        // Examples: 100 gives "100"; 1e21 gives entero 22 and falls to "1e+21"; 1E-06 gives entero
        // -5 and "0.000001"; 1E-07 gives entero -6 and "1e-7".
        if (digitos.Length <= entero && entero <= 21)
            cuerpo = digitos + new string('0', entero - digitos.Length);
        else if (0 < entero && entero <= 21)
            cuerpo = digitos[..entero] + "." + digitos[entero..];
        else if (-6 < entero && entero <= 0)
            cuerpo = "0." + new string('0', -entero) + digitos;
        else
            cuerpo = digitos[..1] + (digitos.Length > 1 ? "." + digitos[1..] : "")
                     + "e" + ((entero - 1) >= 0 ? "+" : "-") + Math.Abs(entero - 1).ToString(CultureInfo.InvariantCulture);

        return signo + cuerpo;
    }

    /// <summary>Envuelve el documento canónico con <c>Signature</c> (insertada antes de <c>&lt;/ECF&gt;</c>).</summary>
    private static string Firmar(string ecf, RSA llave, X509Certificate2 cert)
    {
        // The digest covers the ECF as C14N renders it (empty elements as start/end pairs), without
        // the XML declaration and before Signature is inserted. That is the content the
        // enveloped-signature transform gives back, so ecf must not change between hashing and insertion.
        var digestValue = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(
            System.Text.RegularExpressions.Regex.Replace(ecf, "<([^<>/]+)/>", "<$1></$1>"))));

        // These SignedInfo bytes are what RSA signs. Empty elements are written as start/end pairs
        // and the namespace is declared on SignedInfo because that is how C14N renders this
        // subset. The copy embedded below uses self-closing tags and inherits xmlns from
        // Signature, but both canonicalize to these same bytes for a verifier.
        var signedInfo = $"<SignedInfo xmlns=\"{NsDsig}\"><CanonicalizationMethod Algorithm=\"{AlgC14n}\"></CanonicalizationMethod>" +
                         $"<SignatureMethod Algorithm=\"{AlgRsaSha256}\"></SignatureMethod><Reference URI=\"\"><Transforms>" +
                         $"<Transform Algorithm=\"{AlgEnveloped}\"></Transform></Transforms><DigestMethod Algorithm=\"{AlgSha256}\"></DigestMethod>" +
                         $"<DigestValue>{digestValue}</DigestValue></Reference></SignedInfo>";
        var sigValue = Convert.ToBase64String(
            llave.SignData(Encoding.UTF8.GetBytes(signedInfo), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        var signature = $"<Signature xmlns=\"{NsDsig}\"><SignedInfo><CanonicalizationMethod Algorithm=\"{AlgC14n}\"/>" +
                        $"<SignatureMethod Algorithm=\"{AlgRsaSha256}\"/><Reference URI=\"\"><Transforms><Transform Algorithm=\"{AlgEnveloped}\"/></Transforms>" +
                        $"<DigestMethod Algorithm=\"{AlgSha256}\"/><DigestValue>{digestValue}</DigestValue></Reference></SignedInfo>" +
                        $"<SignatureValue>{sigValue}</SignatureValue><KeyInfo><X509Data><X509Certificate>{Convert.ToBase64String(cert.RawData)}</X509Certificate></X509Data></KeyInfo></Signature>";

        // If there is no closing tag, ecf is an empty element such as "<ECF/>". Dropping "/>" and
        // adding ">" gives "<ECF>" + Signature + "</ECF>".
        var body = ecf.LastIndexOf("</ECF>", StringComparison.Ordinal) is var i && i >= 0
            ? ecf[..i] + signature + "</ECF>"
            : ecf[..^2] + ">" + signature + "</ECF>";

        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + body;
    }

    /// <summary>Texto de una hoja (para leer SignatureValue → código QR y FechaHoraFirma). El firmador solo pone texto plano, así que basta un recorte directo.</summary>
    private static string? Texto(string xml, string etiqueta)
    {
        // Only the first occurrence is read. Text values are escaped, so the first '<' after the
        // opening tag always ends the value.
        var i = xml.IndexOf("<" + etiqueta + ">", StringComparison.Ordinal);
        if (i < 0) return null;
        i += etiqueta.Length + 2;
        var f = xml.IndexOf('<', i);
        return f < 0 ? null : xml[i..f];
    }

    /// <summary>Como encodeURIComponent de JS: deja letras, dígitos y -_.!~*'(); el resto va como %XX (UTF-8, mayúsculas).</summary>
    private static string Uri(string s)
    {
        var sb = new StringBuilder();
        // Works on UTF-8 bytes, so every non-ASCII character is escaped byte by byte. Example: "ñ"
        // gives "%C3%B1".
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            var c = (char)b;
            if (b < 0x80 && (char.IsAsciiLetterOrDigit(c) || "-_.!~*'()".Contains(c))) sb.Append(c);
            else sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }
}
