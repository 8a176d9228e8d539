// Stands in for the K-ERP server: pairing, bootstrap, catalogue pages and shift state, computed from
// the data file and from what the tills have uploaded.
using System.Globalization;
using System.Text.Json.Nodes;

namespace SytaNor.KErp;

public sealed partial class ServidorKErp
{
    static readonly string[] Recursos = ["productos", "clientes", "stock", "bajas"];
    const int LimiteMax = 1000;

    /// <summary>El código dice la caja; un equipo nuevo en esa caja deja sin valor el token del anterior.</summary>
    [Ruta("POST", "dispositivos/emparejar", Publica = true)]
    object Emparejar(Peticion p)
    {
        var codigo = Txt(p.Cuerpo?["codigo"])?.Trim().ToUpperInvariant();
        var hardware = Txt(p.Cuerpo?["hardware_uuid"]);
        if (string.IsNullOrWhiteSpace(hardware) || hardware != p.Hardware)
            throw new ErrorKErp(400, "DATOS_INVALIDOS", "El identificador del equipo no coincide.");
        var cajaId = _codigos.FirstOrDefault(c => c.Value == codigo).Key;
        if (codigo is null || cajaId == 0)
            throw new ErrorKErp(400, "CODIGO_INVALIDO", "El código de emparejamiento no es válido.");

        foreach (var viejo in Estado.Dispositivos.Values.Where(d => d.CajaId == cajaId).ToList())
            Estado.Dispositivos.Remove(viejo.Token);
        var d = new Dispositivo
        {
            Uuid = Guid.NewGuid().ToString(), Token = Convert.ToBase64String(Azar(32)), Hardware = hardware!,
            NombreEquipo = Txt(p.Cuerpo?["nombre_equipo"]), VersionApp = Txt(p.Cuerpo?["version_app"]),
            CajaId = cajaId, EmparejadoEn = Ahora(),
        };
        Estado.Dispositivos[d.Token] = d;
        var caja = Caja(cajaId);
        return new
        {
            token = d.Token, dispositivo = new { uuid = d.Uuid },
            caja = new { id = cajaId, nombre = Txt(caja["nombre"]), prefijo = Txt(caja["prefijo"]) },
            tenant = Txt(_datos["tenant"]), servidor = Servidor(),
        };
    }

    [Ruta("GET", "bootstrap")]
    object Bootstrap(Peticion p)
    {
        var d = p.Dispositivo;
        var empresa = _datos["empresa"]!.DeepClone();
        empresa["logo_url"] ??= Direccion + "logo.png";
        var ambiente = Txt(empresa["ambiente_fe"]);
        var turno = Documentos("turnos").Values.Where(t => t.CajaId == d.CajaId && t.Estado != "CERRADO")
            .OrderByDescending(t => t.Recibido).FirstOrDefault();
        // Último número de ticket de la caja por tipo (prefijo-000123), para que una caja reinstalada no repita.
        long Ultimo(string tipo) => Documentos(tipo).Values.Where(x => x.CajaId == d.CajaId)
            .Select(x => long.TryParse(Txt(x.Datos["numero"])?.Split('-').Last(), out var n) ? n : 0).DefaultIfEmpty(0).Max();
        var c = Estado.Certificado;
        return new
        {
            servidor = Servidor(),
            dispositivo = new { uuid = d.Uuid },
            caja = Caja(d.CajaId),
            empresa,
            fiscal = new
            {
                entorno = ambiente,
                firma_local_disponible = Bool(_datos["fiscal"]?["firma_local_disponible"]),
                certificado = d.LlaveHuella is null || c is null ? null : new
                {
                    serial = c.Serial, vence = c.Vence, entregado_en = d.CertificadoEntregadoEn,
                    llave_huella = d.LlaveHuella, ambiente,
                },
                ecf_pendientes = 0,
                ecf_rechazados = 0,
            },
            impuestos = _datos["impuestos"],
            formas_pago = _datos["formas_pago"],
            usuarios = _usuarios,
            turno_abierto = turno is null ? null : new
            {
                uuid = Txt(turno.Datos["uuid"]), user_id = Lng(turno.Datos["user_id"]),
                fecha_apertura = turno.Datos["abierto_en"], monto_inicial = Dec(turno.Datos["fondo"]), estado = turno.Estado,
            },
            catalogo = new
            {
                recursos = Recursos, limite_max = LimiteMax,
                totales = Recursos.ToDictionary(r => r, r => (long)Registros(r).Count()),
            },
            sync = _datos["sync"],
            categorias = _datos["categorias"],
            mas_vendidos = Documentos("ventas").Values
                .SelectMany(v => Lineas(v.Datos))
                .Where(l => l["producto_id"] is not null).GroupBy(l => Lng(l["producto_id"]))
                .OrderByDescending(g => g.Sum(l => Dec(l["cantidad"]))).Take(20).Select(g => g.Key).ToList(),
            numeracion = new { factura = Ultimo("ventas"), nota = Ultimo("devoluciones") },
            series = Lista("rangos").Where(r => Txt(r["codigo"])!.Length == 3).GroupBy(r => Txt(r["codigo"]))
                .Select(g => new { codigo = g.Key, descripcion = Txt(g.Last()["descripcion"]), fecha_vencimiento = Txt(g.Last()["vence"]) }),
            tarjetas = _datos["tarjetas"],
            precios = _datos["precios"],
            presentaciones = Registros("productos").Any(x => x["presentaciones"] is JsonArray { Count: > 0 }),
            muebleria = _datos["muebleria"],
        };
    }

    /// <summary>Páginas por versión: el cursor es la versión del último registro entregado.</summary>
    [Ruta("GET", "catalogo/{recurso}")]
    object Catalogo(Peticion p)
    {
        var recurso = p.Ruta["recurso"];
        if (!Recursos.Contains(recurso))
            throw new ErrorKErp(404, "RECURSO_DESCONOCIDO", "Recurso de catálogo desconocido: " + recurso);
        var limite = int.TryParse(p.Query["limite"], out var l) ? Math.Clamp(l, 1, LimiteMax) : LimiteMax;
        var cursor = p.Query["cursor"];
        long desde = 0;
        if (cursor is not null && !long.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out desde))
            throw new ErrorKErp(400, "CURSOR_INVALIDO", "Cursor inválido: " + cursor);
        var nuevos = (Estado.Catalogo.TryGetValue(recurso, out var r) ? r.Values.ToList() : [])
            .Where(e => e.Version > desde).OrderBy(e => e.Version).ToList();
        var pagina = nuevos.Take(limite).ToList();
        return new
        {
            recurso,
            items = pagina.Select(e => e.Item),
            cursor = pagina.Count > 0 ? pagina[pagina.Count - 1].Version.ToString(CultureInfo.InvariantCulture) : cursor ?? "0",
            hay_mas = nuevos.Count > limite,
            servidor_hora = Ahora(),
        };
    }

    [Ruta("GET", "turno/{uuid}/estado")]
    object EstadoTurno(Peticion p) => new
    {
        estado = Documentos("turnos").TryGetValue(p.Ruta["uuid"], out var t) && t.CajaId == p.Dispositivo.CajaId
            ? t.Estado : "DESCONOCIDO",
    };

    /// <summary>Lo que hace la oficina en el ERP al pedir que una caja cierre su turno abierto.</summary>
    public bool SolicitarCierre(string turnoUuid)
    {
        lock (_cerrojo)
        {
            if (!Documentos("turnos").TryGetValue(turnoUuid, out var t) || t.Estado != "ABIERTO") return false;
            t.Estado = "CIERRE_SOLICITADO";
            Guardar();
            return true;
        }
    }

    /// <summary>La misma acción desde fuera del proceso (la oficina no usa token de caja).</summary>
    [Ruta("POST", "/admin/turnos/{uuid}/solicitar-cierre", Publica = true)]
    object SolicitarCierre(Peticion p) => SolicitarCierre(p.Ruta["uuid"])
        ? new { uuid = p.Ruta["uuid"], estado = "CIERRE_SOLICITADO" }
        : throw new ErrorKErp(404, "TURNO_NO_ABIERTO", "No hay un turno abierto con ese uuid.");
}
