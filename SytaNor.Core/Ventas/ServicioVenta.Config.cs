# nullable enable
using System.Text.Json;
using SytaNor.Core.Abstracciones;
using SytaNor.Core.Api;

namespace SytaNor.Core.Ventas;

public sealed partial class ServicioVenta
{
    /// <summary>
    /// Pairs the stored JSON text with its deserialized form, so Config() can tell by string
    /// equality whether the saved bootstrap changed.
    /// </summary>
    private sealed record ConfigLeida(string Json, Bootstrap Datos);

    /// <summary>
    /// Resolved once, when the type initializes. Later changes to the system zone database are not
    /// picked up by this process.
    /// </summary>
    private static readonly TimeZoneInfo ZonaRd = BuscarZonaRd();

    public Bootstrap Config()
    {
        var json = _local.LeerConfig("bootstrap_json")
            ?? throw new VentaException("La caja aún no tiene configuración. Conéctese a internet y sincronice.");

        // El bootstrap no cambia entre ventas: solo se vuelve a deserializar
        // cuando cambia el JSON guardado.
        var cache = _config;
        if (cache != null && cache.Json == json)
            return cache.Datos;

        var datos = JsonSerializer.Deserialize<Bootstrap>(json, BrariVikJson.Opciones);
        // The text and its data are replaced as one record in a volatile field, so a concurrent
        // reader sees either the old pair or the new one, never a mix.
        _config = new ConfigLeida(json, datos!);
        return datos!;
    }

    public CertificadoGuardado Certificado() =>
        _local.LeerCertificado()
        ?? throw new VentaException("Esta caja no tiene certificado digital. Conéctese a internet y sincronice.");

    public IReadOnlyCollection<FormaPagoCaja> FormasPago() =>
        Config().FormasPago.Where(f => f.IsActive)
                           .Select(f => new FormaPagoCaja(f.Id, f.Codigo, f.Descripcion)).ToList();

    public IReadOnlyDictionary<long, decimal> Tasas() =>
        Config().Impuestos.ToDictionary(i => i.Id, i => i.Porcentaje);

    /// <summary>Hora del negocio (RD), independiente de la zona del PC: un POS del
    /// Caribe en una PC mal configurada no debe fechar ventas a una hora ajena.</summary>
    public DateTimeOffset Ahora() => TimeZoneInfo.ConvertTime(_reloj.GetUtcNow(), ZonaRd);

    /// <summary>Zona horaria de RD por su id IANA o Windows; si el sistema no la
    /// conoce, una zona fija UTC-4.</summary>
    private static TimeZoneInfo BuscarZonaRd()
    {
        foreach (var id in new[] { "America/Santo_Domingo", "SA Western Standard Time" })
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
        // Fixed UTC-4 offset with no adjustment rules, so converted times never shift for daylight
        // saving.
        return TimeZoneInfo.CreateCustomTimeZone("RD", TimeSpan.FromHours(-4), "RD", "RD");
    }

    /// <summary>Carga el firmador con el certificado que maneja la caja. Idempotente: no vuelve a
    /// parsear el .p12 si ya está cargado.</summary>
    /// <remarks>Comprueba la vigencia del certificado con el reloj local.</remarks>
    public async Task AsegurarFirmadorAsync(CancellationToken ct = default)
    {
        // The expiry check below runs only when loading. Once a certificate is loaded, this path
        // returns without looking at dates again.
        if (_firmador.CertificadoCargado) return;

        // The using block disposes the certificate contents once the signer has received them.
        using var cert = _abrirCertificado()
            ?? throw new VentaException("Esta caja no tiene certificado digital. Conéctese a internet y sincronice.");

        // Compared in UTC. A certificate whose ValidTo equals the current instant already counts
        // as expired.
        if (cert.ValidTo <= _reloj.GetUtcNow())
            throw new VentaException("El certificado digital de la empresa está vencido.");

        await _firmador.CargarAsync(cert.P12Base64, cert.Passphrase, ct);
    }
}
