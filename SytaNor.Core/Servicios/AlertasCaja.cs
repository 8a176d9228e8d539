using System.Globalization;
using SytaNor.Core.Abstracciones;
using SytaNor.Core.Api;
using SytaNor.Core.Ventas;

namespace SytaNor.Core.Servicios;

/// <summary>
/// Avisos del estado de la caja — sale de <see cref="EstadoCaja"/>, no se guarda nada nuevo.
/// </summary>
public static class AlertasCaja
{
    /// <summary>Por debajo de esta cantidad de números se avisa que quedan pocos.</summary>
    public const int PocosNcf = 10;

    /// <summary>Días antes del vencimiento del certificado en que se avisa.</summary>
    public const int DiasCertificado = 30;

    /// <summary>Días antes del vencimiento de un rango en que se avisa.</summary>
    public const int DiasBloque = 15;

    /// <summary>Tiempo sin sincronizar con el ERP a partir del cual se avisa.</summary>
    public static readonly TimeSpan SinSincronizar = TimeSpan.FromHours(24);

    /// <summary>
    /// Names only the two-character electronic codes; an unlisted code shows as "E" plus the code
    /// alone after Trim.
    /// </summary>
    private static readonly Dictionary<string, string> Nombres = new()
    {
        ["31"] = "Crédito fiscal", ["32"] = "Consumo", ["34"] = "Nota de crédito",
        ["44"] = "Regímenes especiales", ["45"] = "Gubernamental"
    };

    private static string Tipo(string t)
    {
        // Any code not two characters long is shown as given; one ending in "04" is labelled as a
        // credit note.
        if (t.Length != 2)
            return (t + " " + (t.EndsWith("04") ? "Nota de crédito" : Comprobantes.Nombre(t))).Trim();
        return ("E" + t + " " + Nombres.GetValueOrDefault(t, "")).Trim();
    }

    private static string Clase(string t)
    {
        if (t.Length != 2)
            return t.StartsWith('B') ? "NCF" : "números";
        return "e-NCF";
    }

    /// <param name="delServidor">Avisos que el ERP calcula con datos que esta caja no recibe: el consumo por
    /// empresa y los ERP que dejaron de sincronizar.</param>
    public static IReadOnlyList<AlertaCaja> Calcular(
        EstadoCaja e, IReadOnlyList<AlertaDto>? delServidor, DateTimeOffset ahora)
    {
        var avisos = new List<AlertaCaja>();
        // An unlinked caja gets an empty list, and the server's warnings are dropped too.
        if (!e.Vinculada) return avisos;

        // Ranges expire by local calendar day, so ahora is turned into today's local date.
        var hoy = DateOnly.FromDateTime(ahora.LocalDateTime);
        // Con firma disponible se vigilan los e-NCF de consumo, crédito fiscal y nota de crédito; además, los
        // tipos de los rangos que no son electrónicos.
        var tipos = (e.FirmaDisponibleEnServidor ? new[] { "32", "31", "34" } : [])
            .Concat(e.Bloques.Where(b => b.Serie != "E")
                .Select(b => b.Codigo).Distinct().OrderBy(c => c));

        // Empty when the server cannot sign and every range is electronic.
        if (tipos.Any())
        {
            // Only unexpired ranges with numbers left count. An unparseable date reads as
            // DateOnly.MaxValue, so that range stays active.
            var activos = e.Bloques.Where(b => b.Restantes > 0
                && (b.FechaVencimiento == null || Fecha(b.FechaVencimiento) >= hoy)).ToList();
            foreach (var t in tipos)
            {
                var quedan = activos.Where(b => b.Codigo == t).Sum(b => b.Restantes);
                // El consumo se vigila siempre; los otros tipos, sólo si la caja ha recibido algún rango de ellos.
                if (e.Bloques.Any(b => b.Codigo == t) || t == Utilidades.TiposFactura.Consumo)
                {
                    // Zero remaining is critical. The detail depends on EnLinea because only an
                    // online caja has already asked the ERP for more.
                    if (quedan == 0) avisos.Add(new("NCF_AGOTADOS", "critico",
                        $"Sin {Clase(t)} {Tipo(t)} en esta caja",
                        e.EnLinea ? "El ERP no tiene números disponibles de este tipo: registre un rango nuevo."
                                  : "Conecte la caja a internet para recibir más números."));
                    else if (quedan < PocosNcf) avisos.Add(new("NCF_POCOS", "aviso",
                        $"Quedan {quedan} {Clase(t)} {Tipo(t)} en esta caja",
                        "Se recargan solos al sincronizar. Si no llegan, el ERP se está quedando sin números."));
                }
            }
            // One warning per type and expiry date. Expired ranges are already filtered out, so
            // dias is never negative.
            foreach (var sub in activos.Where(b => b.FechaVencimiento != null && tipos.Contains(b.Codigo))
                .GroupBy(b => (b.Codigo, b.FechaVencimiento)))
            {
                var dias = Fecha(sub.Key.FechaVencimiento).DayNumber - hoy.DayNumber;
                // Three days or fewer is critical; 0 reads "hoy".
                if (dias <= DiasBloque) avisos.Add(new("NCF_VENCE", dias <= 3 ? "critico" : "aviso",
                    $"Los {Clase(sub.Key.Codigo)} {Tipo(sub.Key.Codigo)} vencen {(dias <= 0 ? "hoy" : $"en {dias} día(s)")}",
                    $"Vencen el {Fecha(sub.Key.FechaVencimiento):dd/MM/yyyy}. Después de esa fecha no se pueden usar."));
            }
        }

        if (e.Certificado?.Vence is { } vence)
        {
            // Floor counts a part day as gone: 7.6 days gives 7, which is critical, and -0.2 gives
            // -1, which is expired.
            var dias = (int)Math.Floor((vence - ahora).TotalDays);
            if (dias < 0) avisos.Add(new("CERTIFICADO", "critico",
                "El certificado digital está vencido",
                "La caja no puede firmar. Renueve el certificado en el ERP y sincronice."));
            else if (dias <= DiasCertificado) avisos.Add(new("CERTIFICADO", dias <= 7 ? "critico" : "aviso",
                $"El certificado digital vence en {dias} día(s)",
                $"Vence el {vence.LocalDateTime:dd/MM/yyyy}. Renuévelo en el ERP; la caja lo recibe al sincronizar."));
        }
        else if (e.FirmaDisponibleEnServidor && e.Certificado == null)
            avisos.Add(new("CERTIFICADO", "critico", "La caja no tiene certificado",
                "Sincronice con internet para recibirlo."));

        // Strictly more than 24 hours. Truncation turns 47.9 hours into 47, which is still a plain
        // warning.
        if (e.UltimaSincronizacion is { } ultima && ahora - ultima > SinSincronizar)
        {
            var horas = (int)(ahora - ultima).TotalHours;
            avisos.Add(new("SIN_SINCRONIZAR", horas >= 48 ? "critico" : "aviso",
                $"Sin sincronizar hace {horas} horas",
                e.PorSubir > 0
                    ? $"{e.PorSubir} registro(s) esperan subir al ERP. La DGII da 72 horas para recibir los e-CF: conecte la caja."
                    : "Conecte la caja a internet."));
        }

        // Lo que el ERP calcula con datos que esta caja no recibe: el consumo por empresa y los ERP
        // que dejaron de sincronizar.
        foreach (var a in delServidor ?? [])
            avisos.Add(new(a.Codigo, a.Nivel == "critico" ? "critico" : "aviso", a.Titulo, a.Detalle));

        // OrderBy is stable, so the insertion order is kept within each level.
        return avisos.OrderBy(a => a.Nivel == "critico" ? 0 : 1).ToList();
    }

    /// <summary>Una fecha absurda o vacía en los datos no aparece como aviso ni esconde a los otros tipos.</summary>
    private static DateOnly Fecha(string? iso)
        => DateOnly.TryParse(iso is { Length: >= 10 } ? iso[..10] : iso, CultureInfo.InvariantCulture, out var d)
            ? d : DateOnly.MaxValue;
}
