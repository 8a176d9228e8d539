namespace SytaNor.Core.Ventas;

/// <summary>
/// Comprobantes fiscales por serie (DGII): "31/32/44/45" son los TIPOS de comprobante
/// electrónico (e-CF), igual que B01/B02/B14/B15 son los del físico.
///   - Tipos electrónicos: 31, 32, 44, 45 (serie E).
///   - Tipos físicos: B01, B02, B14, B15 (serie B).
///   - Serie F: comprobantes internos.
/// </summary>
public static class Comprobantes
{
    /// <summary>Devolución electrónica: SIEMPRE serie E (e-CF tipo 34).</summary>
    public const string NotaElectronica = "34";
    /// <summary>Devolución impresa: serie B.</summary>
    public const string NotaTradicional = "B04";
    /// <summary>Devolución interna (serie F).</summary>
    public const string NotaInterna = "F04";

    /// <summary>Serie de un tipo. Los electrónicos son 31/32/44/45 (2 dígitos);
    /// los físicos B01/B02/B14/B15 (3 dígitos con B).</summary>
    public static bool EsElectronico(string tipo) => tipo.Length == 2;

    /// <summary>Serie de un comprobante (su PREFIJO en el número mostrado):
    /// los electrónicos son SIEMPRE "E"; los físicos son su letra ("B"/"F").</summary>
    public static string Serie(string tipo) => EsElectronico(tipo) ? "E" : tipo[..1];

    /// <summary>Código de tipo de comprobante de serie (letra B o F + 2 dígitos):
    /// B01/B02/B14/B15/F01.</summary>
    public static bool EsCodigoSerie(string codigo) =>
        codigo?.Length == 3
        && (codigo[0] == 'B' || codigo[0] == 'F')
        && char.IsAsciiDigit(codigo[1])
        && char.IsAsciiDigit(codigo[2]);

    /// <summary>Letra de serie de un e-CF: E11 -> "E", B21 -> "B", Q1-00000000022 -> "Q".
    /// Sin número, "E".</summary>
    public static string SerieDe(string encf) =>
        encf.Length > 0 ? encf[..1].ToUpperInvariant() : Serie(NotaElectronica);

    /// <summary>Identificador corto para UI/ticket: E + código del tipo (E31, E32…),
    /// o el código de serie físico tal cual (B01, F01).</summary>
    public static string Etiqueta(string tipo) =>
        EsElectronico(tipo) ? $"E{tipo}" : tipo;

    /// <summary>Nombre legible del tipo: los fiscales por su nombre, los de serie F
    /// como factura interna y los demás por su código.</summary>
    public static string Nombre(string tipo) =>
        Nombres.TryGetValue(tipo, out var n) ? n
        : NombresB.TryGetValue(tipo, out var nb) ? nb
        : tipo.StartsWith('F') ? "Factura interna" : tipo;

    /// <summary>Deja el código canónico (31/32/44/45 o null) aceptando lo que venga:
    /// con o sin prefijo E/e/B/b (E31 de una caja vieja) y con o sin cero (01).</summary>
    public static string? Normalizar(string? codigo) => codigo?.Trim().TrimStart('E', 'e', 'B', 'b') switch
    {
        "31" or "01" or "1" => "31",
        "32" or "02" or "2" => "32",
        "44" or "14" => "44",
        "45" or "15" => "45",
        _ => null,
    };

    /// <summary>Código normalizado de un comprobante pedido: si es de serie
    /// B01/B02/B14/B15/F01 se conserva igual (mayúsculas); si no, el canónico
    /// de <see cref="Normalizar"/>.</summary>
    public static string? Codigo(string? pedido) =>
        pedido?.Trim().ToUpperInvariant() is { } u && EsCodigoSerie(u) ? u : Normalizar(pedido);

    /// <summary>¿Este tipo obliga RNC o cédula? Crédito fiscal, régimen especial y
    /// gubernamental (electrónicos o físicos) sí; consumo no.</summary>
    public static bool RequiereRnc(string tipo) => tipo is
        "31" or "44" or "45"
        or "B01" or "B14" or "B15";

    /// <summary>Tipos de venta EXENTA (44/B14).</summary>
    public static bool EsExento(string tipo) =>
        tipo is "44" or "B14";

    /// <summary>
    /// Consumer types (32/B02). PorDefecto swaps only these for an F series, so a sale that needs
    /// an RNC is never moved to an internal receipt.
    /// </summary>
    public static bool EsConsumo(string tipo) => tipo is "32" or "B02";

    /// <summary>Tipo predeterminado: respeta el que registró el cliente
    /// (TipoComprobante incluido; tolera los prefijos E/B y los de dos
    /// dígitos de versiones viejas) y, si no, cae por sus datos fiscales.</summary>
    public static string PorDefecto(ClienteLocal? c, IReadOnlyDictionary<string, long>? restantes = null, bool preferirF = false)
    {
        // The fiscal choice comes first. preferirF only replaces a consumer result, and only when
        // some F series other than F04 has numbers left. Otherwise the base result stands.
        var b = PorDefectoBase(c, restantes);
        if (preferirF && EsConsumo(b) && SerieF(restantes) is { } f) return f;
        return b;
    }

    /// <summary>
    /// Fallback order: a B/F code the customer registered, then its normalized electronic type,
    /// then 31 or 32 by whether the customer has a valid RNC.
    /// </summary>
    static string PorDefectoBase(ClienteLocal? c, IReadOnlyDictionary<string, long>? restantes)
    {
        // Null when there is no customer or no registered type. EsCodigoSerie returns false for
        // null, so the `!` below only runs on a non-null code.
        var pedido = c?.TipoComprobante?.Trim().ToUpperInvariant();
        // A series code is kept only if the caller passed counts, numbers remain and nothing
        // blocks it. Without counts it falls through to normalization.
        if (EsCodigoSerie(pedido)
            && restantes is not null && restantes.GetValueOrDefault(pedido) > 0
            && Impedimento(pedido, c) is null)
            return pedido!;
        // A B code with no numbers left becomes its electronic twin, e.g. B01 becomes 31 and B02
        // becomes 32. An F code normalizes to null.
        var tipo = Normalizar(pedido);
        // A type that needs an RNC is dropped when the customer has no valid RNC or cédula.
        if (tipo is not null && (!RequiereRnc(tipo) || TieneRnc(c))) return tipo;
        // Only a customer with a valid RNC or cédula gets 31; anyone else, 32.
        return TieneRnc(c) ? "31" : "32";
    }

    /// <summary>Serie F con secuencia (F02 primero; no F04 interno): el destino del pre-ticket.</summary>
    public static string? SerieF(IReadOnlyDictionary<string, long>? restantes) =>
        restantes?.Where(r => EsCodigoSerie(r.Key) && r.Key[0] == 'F' && r.Key != NotaInterna && r.Value > 0)
                 .Select(r => r.Key).OrderBy(k => k == "F02" ? 0 : 1).ThenBy(k => k).FirstOrDefault();

    /// <summary>¿El cliente tiene un RNC/cédula válido y no el comodín 999999999?</summary>
    public static bool TieneRnc(ClienteLocal? c) =>
        c?.RncCedula is { Length: 9 or 11 } d && d.All(char.IsAsciiDigit)
        && d != "999999999";

    /// <summary>Por qué NO se puede vender con este tipo a este cliente (null si se puede).</summary>
    public static string? Impedimento(string tipo, ClienteLocal? c) =>
        !Nombres.ContainsKey(tipo) && !NombresB.ContainsKey(tipo) && !(EsCodigoSerie(tipo) && tipo[0] == 'F' && tipo != NotaInterna) ?
            $"K-POS no vende con el tipo {Etiqueta(tipo)}."
            : RequiereRnc(tipo) && !TieneRnc(c) ?
            ((c is null) ? $"{Nombre(tipo)} ({Etiqueta(tipo)}) necesita un cliente con RNC o cédula." : $"El cliente {c.Nombre} no tiene RNC o cédula válido para {Etiqueta(tipo)}.")
            : null;

    /// <summary>Series a mostrar en el picker: electrónicas, físicas e internas (sin las notas B04/F04).</summary>
    public static IReadOnlyList<OpcionComprobante> Opciones(ClienteLocal? c, IReadOnlyDictionary<string, long> restantes)
    {
        // All four electronic types are always listed, disabled when blocked or out of numbers.
        var lista = Nombres.Select(kv =>
        {
            var r = restantes.GetValueOrDefault(kv.Key);
            // A type absent from restantes counts as 0 left. The customer-based reason takes
            // precedence over the missing-numbers one.
            var motivo = Impedimento(kv.Key, c) ?? (r <= 0 ? $"Esta caja no tiene secuencias E{kv.Key}. Sincronice con conexión (y verifique el rango en el ERP)." : null);
            return new OpcionComprobante(kv.Key, kv.Value, motivo is null, motivo, r);
        }).ToList();

        // serie B (físico) y F (interna) que estén entre las secuencias sincronizadas
        foreach (var (k, r) in restantes.Where(r => EsCodigoSerie(r.Key) && !(r.Key == NotaTradicional || r.Key == NotaInterna)).OrderBy(r => r.Key))
        {
            // Unknown B codes (e.g. B03) are skipped. Any F code passes, since F04 was already
            // filtered out.
            if (!NombresB.ContainsKey(k) && k[0] != 'F') continue;
            var motivo = Impedimento(k, c) ?? (r <= 0 ? $"Esta caja no tiene números {Etiqueta(k)}. Sincronice con conexión." : null);
            lista.Add(new OpcionComprobante(k, Nombre(k), motivo is null, motivo, r));
        }
        // Electronic options come first, then B/F codes in sorted order.
        return lista;
    }

    /// <summary>Tipos de devolución ofrecibles según la serie de la factura:
    /// una B puede llevar nota impresa (B04) o electrónica (34) si hay secuencia;
    /// una F lleva la interna; las demás la electrónica.</summary>
    public static IReadOnlyList<string> NotasPara(string encfFactura, IReadOnlyDictionary<string, long> restantes) =>
        SerieDe(encfFactura) switch
        {
            "B" => new[] { NotaTradicional, NotaElectronica }.Where(t => restantes.GetValueOrDefault(t) > 0)
                           .DefaultIfEmpty(NotaElectronica).ToList(),
            "F" => [NotaInterna],
            _ => [NotaElectronica],
        };

    /// <summary>
    /// Its keys are also the electronic types Impedimento accepts and the order Opciones lists them
    /// in.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Nombres = new Dictionary<string, string>
    {
        ["31"] = "Crédito fiscal",
        ["32"] = "Consumo",
        ["44"] = "Régimen especial",
        ["45"] = "Gubernamental",
    };

    /// <summary>
    /// Its keys are the only B codes Impedimento accepts and Opciones shows.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NombresB = new Dictionary<string, string>
    {
        ["B01"] = "Crédito fiscal",
        ["B02"] = "Consumo",
        ["B14"] = "Régimen especial",
        ["B15"] = "Gubernamental",
    };
}
