// Stands in for the external signer sytanor-signer.exe: answers FirmadorProceso's line protocol
// (one JSON object per line on stdin/stdout; ops salud, cargar, firmar; replies matched by id)
// by signing with the project's own FirmadorNativo.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SytaNor.Core.Firma;

namespace SytaNor.Firmador;

static class Program
{
    static async Task Main()
    {
        var entrada = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        var salida = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        using var firmador = new FirmadorNativo();
        while (await entrada.ReadLineAsync() is { } linea)
        {
            JsonObject? pedido;
            // Lo que no es un objeto JSON no tiene id al que contestar: se ignora.
            try { pedido = JsonNode.Parse(linea) as JsonObject; }
            catch (JsonException) { continue; }
            if (pedido is null) continue;
            var respuesta = new JsonObject { ["id"] = pedido["id"]?.DeepClone() };
            try
            {
                respuesta["ok"] = true;
                foreach (var (clave, valor) in await Atender(firmador, pedido))
                    respuesta[clave] = valor?.DeepClone();
            }
            catch (Exception ex)
            {
                respuesta["ok"] = false;
                respuesta["error"] = new JsonObject
                {
                    ["code"] = ex is FirmadorException fe ? fe.Codigo : "ERROR",
                    ["message"] = ex.Message,
                };
            }
            salida.WriteLine(respuesta.ToJsonString());
        }
    }

    static async Task<JsonObject> Atender(FirmadorNativo f, JsonObject p)
    {
        switch (Texto(p, "op"))
        {
            case "salud":
                return await f.SaludAsync();
            case "cargar":
                await f.CargarAsync(Texto(p, "p12"), Texto(p, "passphrase"));
                return new JsonObject();
            case "firmar":
                var tipo = p["ecfType"] is JsonValue v && v.TryGetValue<int>(out var n) ? n
                    : throw new FirmadorException("INVALID_REQUEST", "ecfType debe ser un número");
                var documento = p["document"] as JsonObject
                    ?? throw new FirmadorException("INVALID_REQUEST", "Falta document");
                var r = await f.FirmarAsync(new SolicitudFirma(tipo, Texto(p, "encf"), Texto(p, "rnc"),
                    Texto(p, "legalName"), Texto(p, "ambiente"), Texto(p, "sequenceExpiresAt", opcional: true), documento));
                return new JsonObject
                {
                    ["xml"] = r.Xml,
                    ["codigoSeguridad"] = r.CodigoSeguridad,
                    ["fechaHoraFirma"] = r.FechaHoraFirma,
                    ["urlQr"] = r.UrlQr,
                    ["esResumen"] = r.EsResumen,
                    ["montoTotal"] = r.MontoTotal,
                };
            default:
                throw new FirmadorException("INVALID_REQUEST", "Operación desconocida.");
        }
    }

    static string Texto(JsonObject p, string campo, bool opcional = false) =>
        p[campo] is JsonValue v && v.TryGetValue<string>(out var t) ? t
        : opcional && p[campo] is null ? null!
        : throw new FirmadorException("INVALID_REQUEST", $"Falta {campo} (texto).");
}
