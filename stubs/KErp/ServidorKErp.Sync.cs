// Stands in for the K-ERP server: receives the tills' upload batches (shifts, cash movements, sales,
// returns, closes, customers, authorisations, quotes), keeps each document and answers per uuid.
using System.Text.Json.Nodes;

namespace SytaNor.KErp;

public sealed partial class ServidorKErp
{
    /// <summary>En este orden: lo que cuelga de un turno llega después del turno, y las ventas antes que sus devoluciones.</summary>
    static readonly string[] TiposSync = ["clientes", "turnos", "movimientos", "ventas", "devoluciones", "cierres", "autorizaciones", "cotizaciones"];

    [Ruta("POST", "sync")]
    object Sync(Peticion p)
    {
        var respuesta = new Dictionary<string, Dictionary<string, JsonObject>>();
        foreach (var tipo in TiposSync)
        {
            var r = respuesta[tipo] = [];
            foreach (var doc in (p.Cuerpo?[tipo] as JsonArray ?? []).OfType<JsonObject>())
                if (Txt(doc["uuid"]) is { } uuid)
                    // Un reenvío (la caja no llegó a marcarlo) recibe la misma respuesta, sin aplicarse dos veces.
                    r[uuid] = Documentos(tipo).TryGetValue(uuid, out var ya) ? Reenvio(tipo, ya, doc) : Recibir(tipo, uuid, doc, p.Dispositivo);
        }
        return respuesta;
    }

    JsonObject Recibir(string tipo, string uuid, JsonObject doc, Dispositivo d)
    {
        var resultado = new JsonObject { ["ok"] = true, ["reintentar"] = false };
        try
        {
            if (tipo is "movimientos" or "ventas" or "devoluciones" or "cierres")
                Turno(d, tipo == "cierres" ? uuid : Txt(doc["turno_uuid"]));
            switch (tipo)
            {
                case "ventas" or "devoluciones":
                    if (tipo == "ventas") VentaMuebleria(uuid, doc, d);
                    Consumir(d, Txt(doc["encf"]), uuid);
                    MoverStock(doc, tipo == "ventas" ? -1 : 1);
                    if (doc["xml"] is not null) resultado["ecf"] = new JsonObject { ["estado"] = "RECIBIDO", ["encf"] = Txt(doc["encf"]) };
                    break;
                case "cierres":
                    Turno(d, uuid).Estado = "CERRADO";
                    break;
                case "clientes":
                    resultado["id"] = AltaCliente(doc).Id;
                    break;
                case "cotizaciones":
                    var id = LngN(doc["erp_id"]) ?? Documentos(tipo).Values.Select(x => Lng(x.Resultado["id"]))
                        .Concat(Lista("cotizaciones").Select(x => Lng(x["id"]))).DefaultIfEmpty(0).Max() + 1;
                    resultado["id"] = id;
                    resultado["numero"] = "COT-" + id.ToString("D6");
                    break;
            }
        }
        catch (ErrorKErp e)
        {
            return new JsonObject { ["ok"] = false, ["codigo"] = e.Codigo, ["mensaje"] = e.Message, ["reintentar"] = false };
        }
        Documentos(tipo)[uuid] = new Documento
        {
            Dispositivo = d.Uuid, CajaId = d.CajaId, Recibido = Ahora(), Estado = tipo == "turnos" ? "ABIERTO" : null,
            Datos = doc.DeepClone().AsObject(), Resultado = resultado,
        };
        return resultado;
    }

    /// <summary>El turno de esta caja al que pertenece un documento; debe haberse subido antes (o en el mismo lote).</summary>
    Documento Turno(Dispositivo d, string? uuid) =>
        uuid is not null && Documentos("turnos").TryGetValue(uuid, out var t) && t.CajaId == d.CajaId ? t
        : throw new ErrorKErp(409, "TURNO_DESCONOCIDO", $"El turno {uuid} no se ha recibido de esta caja.");

    /// <summary>Mueve la existencia de los productos que la controlan, en unidades base (cantidad × factor).</summary>
    void MoverStock(JsonObject doc, int signo)
    {
        foreach (var l in Lineas(doc))
            if (LngN(l["producto_id"]) is { } id)
                MoverExistencia(AlmacenCatalogo, id, signo * Dec(l["cantidad"]) * (l["factor"] is { } f && Dec(f) > 0 ? Dec(f) : 1m));
    }

    /// <summary>
    /// Alta de un cliente en el catálogo (lo reciben las demás cajas). Si ya hay uno con ese RNC o
    /// cédula se devuelve ese.
    /// </summary>
    public (long Id, bool Existente) AltaCliente(JsonObject c)
    {
        var rnc = Txt(c["rnc_cedula"]);
        if (!string.IsNullOrWhiteSpace(rnc) && rnc != "999999999"
            && Registros("clientes").FirstOrDefault(x => Txt(x["rnc_cedula"]) == rnc) is { } ya)
            return (Lng(ya["id"]), true);
        var id = Registros("clientes").Select(x => Lng(x["id"])).DefaultIfEmpty(0).Max() + 1;
        var nombre = Txt(c["nombre"]);
        if (string.IsNullOrWhiteSpace(nombre)) throw new ErrorKErp(422, "DATOS_INVALIDOS", "El cliente no tiene nombre.");
        Publicar("clientes", id, new JsonObject
        {
            ["id"] = id, ["nombre"] = nombre, ["rnc_cedula"] = rnc, ["telefono"] = Txt(c["telefono"]),
            ["email"] = Txt(c["email"]), ["direccion"] = Txt(c["direccion"]), ["tipo_comprobante"] = Txt(c["tipo_comprobante"]),
            ["limite_credito"] = 0, ["activo"] = true, ["razon_social"] = Txt(c["razon_social"]),
        });
        return (id, false);
    }
}
