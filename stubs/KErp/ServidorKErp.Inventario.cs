// Stands in for the K-ERP server's inventory (inventario/*): the lists of units, categories and taxes,
// product lookups, product creation and edits, and stock adjustments (entries, exits, physical
// counts), worked on the stand-in's own catalogue and stock; each adjustment is numbered and kept by uuid.
using System.Globalization;
using System.Text.Json.Nodes;

namespace SytaNor.KErp;

public sealed partial class ServidorKErp
{
    /// <summary>Lo que la caja puede fijar de un producto; id, uuid y existencia los lleva el ERP.</summary>
    static readonly string[] CamposProducto = ["codigo", "codigo_balanza", "descripcion", "precio", "precio_2", "precio_3", "costo",
        "impuesto_id", "unidad_medida_id", "categoria_id", "imagen_url", "activo", "controla_stock", "es_pesado"];

    [Ruta("GET", "inventario/catalogos")]
    object InvCatalogos(Peticion p) => new
    {
        categorias = InvLista("categorias"), unidades = InvLista("unidades"), impuestos = _datos["impuestos"],
    };

    /// <summary>Productos cuyo código o descripción tienen todas las palabras buscadas (50 a lo sumo).</summary>
    [Ruta("GET", "inventario/productos")]
    object InvBuscar(Peticion p)
    {
        var palabras = (p.Query["q"] ?? "").Split([' '], StringSplitOptions.RemoveEmptyEntries);
        return new
        {
            productos = Registros("productos").OfType<JsonObject>()
                .Where(x => palabras.All(w => $"{Txt(x["codigo"])} {Txt(x["codigo_balanza"])} {Txt(x["descripcion"])}"
                    .IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(x => Txt(x["descripcion"]), StringComparer.Ordinal).Take(50).Select(InvConExistencia).ToList(),
        };
    }

    /// <summary>El producto con su existencia y sus últimos movimientos.</summary>
    [Ruta("GET", "inventario/productos/{id}")]
    object InvFicha(Peticion p)
    {
        var producto = InvProducto(p.Ruta["id"]);
        var id = Lng(producto["id"]);
        return new
        {
            producto = InvConExistencia(producto),
            movimientos = InvMovimientos().Reverse()
                .SelectMany(m => Lineas(m).Where(l => Lng(l["producto_id"]) == id).Select(l => new
                {
                    id = Lng(m["id"]), numero_documento = Txt(m["numero_documento"]), fecha = Txt(m["fecha"]), tipo = Txt(m["tipo"]),
                    motivo = Txt(m["motivo"]), cantidad = Dec(l!["cantidad"]), existencia = Dec(l["existencia"]),
                })).Take(20).ToList(),
        };
    }

    /// <summary>Alta desde la caja: un reenvío con el mismo uuid recibe el mismo producto, con ya_existia.</summary>
    [Ruta("POST", "inventario/productos")]
    object InvCrearProducto(Peticion p)
    {
        var c = InvCuerpo(p);
        var uuid = Txt(c["uuid"]) ?? throw new ErrorKErp(422, "DATOS_INVALIDOS", "Falta el uuid del producto.");
        if (Documentos("inv_productos").TryGetValue(uuid, out var ya))
            return new { producto = Registro("productos", Lng(ya.Resultado["producto_id"])) is JsonObject x ? InvConExistencia(x) : null, ya_existia = true };
        var inicial = Dec(c["existencia_inicial"]);
        if (inicial < 0) throw new ErrorKErp(422, "DATOS_INVALIDOS", "La existencia inicial no puede ser negativa.");
        var id = Registros("productos").Select(x => Lng(x["id"])).DefaultIfEmpty(0).Max() + 1;
        var producto = InvFijar(new JsonObject { ["id"] = id, ["uuid"] = uuid, ["activo"] = true, ["controla_stock"] = true }, c);
        Publicar("productos", id, producto);
        JsonObject? ajuste = null;
        if (inicial > 0 && Bool(producto["controla_stock"]))
            ajuste = new JsonObject
            {
                ["movimientos"] = new JsonArray(InvMovimiento(InvMovimientos().Count() + 1, "ENTRADA", "Existencia inicial",
                    [(producto, inicial, Dec(producto["costo"]))])),
                ["sin_diferencias"] = false, ["ya_existia"] = false,
            };
        Documentos("inv_productos")[uuid] = Nuevo(p.Dispositivo, c.DeepClone().AsObject(), new JsonObject { ["producto_id"] = id, ["ajuste"] = ajuste?.DeepClone() });
        return new { producto = InvConExistencia(producto), ya_existia = false, ajuste };
    }

    /// <summary>Cambia lo que la caja mande de los campos del producto; la existencia solo cambia con un ajuste.</summary>
    [Ruta("PUT", "inventario/productos/{id}")]
    object InvEditarProducto(Peticion p)
    {
        var actual = InvProducto(p.Ruta["id"]);
        var producto = InvFijar(actual.DeepClone().AsObject(), InvCuerpo(p));
        Publicar("productos", Lng(producto["id"]), producto);
        return new { producto = InvConExistencia(producto), ya_existia = false };
    }

    [Ruta("POST", "inventario/unidades")]
    object InvCrearUnidad(Peticion p) => InvAlta(p, "unidades", "unidad");

    [Ruta("POST", "inventario/categorias")]
    object InvCrearCategoria(Peticion p) => InvAlta(p, "categorias", "categoria");

    /// <summary>
    /// ENTRADA suma y SALIDA resta lo que dice cada línea. CONTEO trae lo contado: la sobra sale como
    /// una entrada y la falta como una salida, y sin diferencias no hay movimiento. Un reenvío con el
    /// mismo uuid recibe lo mismo, con ya_existia.
    /// </summary>
    [Ruta("POST", "inventario/ajustes")]
    object InvAjustar(Peticion p)
    {
        var a = InvCuerpo(p);
        var uuid = Txt(a["uuid"]) ?? throw new ErrorKErp(422, "DATOS_INVALIDOS", "Falta el uuid del ajuste.");
        if (Documentos("inv_ajustes").TryGetValue(uuid, out var ya))
        {
            var otra = ya.Resultado.DeepClone().AsObject();
            otra["ya_existia"] = true;
            return otra;
        }
        var tipo = Txt(a["tipo"])?.ToUpperInvariant();
        if (tipo is not ("ENTRADA" or "SALIDA" or "CONTEO"))
            throw new ErrorKErp(422, "TIPO_INVALIDO", "El ajuste debe ser ENTRADA, SALIDA o CONTEO.");
        var lineas = Lineas(a).GroupBy(l => Lng(l["producto_id"])).Select(g =>
        {
            var producto = InvProducto(g.Key.ToString(CultureInfo.InvariantCulture));
            if (!Bool(producto["controla_stock"]))
                throw new ErrorKErp(422, "SIN_CONTROL_STOCK", $"{Txt(producto["descripcion"])} no lleva existencia.");
            var costo = g.Select(l => l["costo"]).LastOrDefault(n => n is not null) ?? producto["costo"];
            return (Producto: producto, Cantidad: g.Sum(l => Dec(l["cantidad"])), Costo: Dec(costo));
        }).ToList();
        if (lineas.Count == 0)
            throw new ErrorKErp(422, "DATOS_INVALIDOS", "El ajuste no tiene productos.");
        if (lineas.Any(l => l.Cantidad < 0 || (tipo != "CONTEO" && l.Cantidad == 0)))
            throw new ErrorKErp(422, "DATOS_INVALIDOS", "Hay una cantidad inválida en el ajuste.");
        var motivo = Txt(a["motivo"]);
        var siguiente = InvMovimientos().Count() + 1;
        var movimientos = new JsonArray();
        if (tipo != "CONTEO")
            movimientos.Add(InvMovimiento(siguiente, tipo, motivo, lineas));
        else
        {
            var diferencias = lineas.Select(l => (l.Producto, Diferencia: l.Cantidad - InvExistencia(Lng(l.Producto["id"])), l.Costo)).ToList();
            foreach (var (movimiento, signo) in new[] { ("ENTRADA", 1), ("SALIDA", -1) })
                if (diferencias.Where(x => Math.Sign(x.Diferencia) == signo).Select(x => (x.Producto, Math.Abs(x.Diferencia), x.Costo)).ToList() is { Count: > 0 } estas)
                    movimientos.Add(InvMovimiento(siguiente++, movimiento, motivo ?? "Conteo físico", estas));
        }
        var resultado = new JsonObject { ["uuid"] = uuid, ["movimientos"] = movimientos, ["sin_diferencias"] = movimientos.Count == 0, ["ya_existia"] = false };
        Documentos("inv_ajustes")[uuid] = Nuevo(p.Dispositivo, a.DeepClone().AsObject(), resultado);
        return resultado;
    }

    // ---- Ayudas del inventario.

    /// <summary>Un movimiento numerado, ya aplicado a la existencia de cada producto.</summary>
    JsonObject InvMovimiento(long id, string tipo, string? motivo, IEnumerable<(JsonObject Producto, decimal Cantidad, decimal Costo)> lineas)
    {
        var hechas = new JsonArray();
        decimal total = 0;
        foreach (var (producto, cantidad, costo) in lineas)
        {
            var pid = Lng(producto["id"]);
            MoverExistencia(AlmacenCatalogo, pid, tipo == "ENTRADA" ? cantidad : -cantidad);
            var existencia = InvExistencia(pid);
            total += cantidad * costo;
            hechas.Add(new JsonObject
            {
                ["producto_id"] = pid, ["codigo"] = Txt(producto["codigo"]), ["descripcion"] = Txt(producto["descripcion"]),
                ["cantidad"] = cantidad, ["costo"] = costo, ["existencia"] = existencia,
            });
        }
        return new JsonObject
        {
            ["id"] = id, ["numero_documento"] = (tipo == "ENTRADA" ? "EI-" : "SI-") + id.ToString("D6", CultureInfo.InvariantCulture),
            ["fecha"] = Ahora().ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture), ["tipo"] = tipo, ["motivo"] = motivo,
            ["total_costo"] = total, ["lineas"] = hechas,
        };
    }

    /// <summary>Todos los movimientos hechos, en orden: los de los ajustes y los de existencia inicial.</summary>
    IEnumerable<JsonObject> InvMovimientos() => Documentos("inv_ajustes").Values.Select(d => d.Resultado["movimientos"])
        .Concat(Documentos("inv_productos").Values.Select(d => d.Resultado["ajuste"]?["movimientos"]))
        .SelectMany(m => (m as JsonArray ?? []).OfType<JsonObject>()).OrderBy(m => Lng(m["id"]));

    /// <summary>Unidades o categorías: las de los datos y las creadas desde las cajas.</summary>
    IEnumerable<JsonObject> InvLista(string recurso)
    {
        if (!Estado.Catalogo.ContainsKey(recurso))
            foreach (var x in Lista(recurso)) Publicar(recurso, Lng(x["id"]), x.DeepClone());
        return Registros(recurso).OfType<JsonObject>().OrderBy(x => Lng(x["id"]));
    }

    /// <summary>Si ya hay una con ese nombre (sin mirar mayúsculas) se devuelve esa, con ya_existia.</summary>
    JsonObject InvAlta(Peticion p, string recurso, string clave)
    {
        var c = InvCuerpo(p);
        var nombre = Txt(c["nombre"])?.Trim();
        if (string.IsNullOrEmpty(nombre)) throw new ErrorKErp(422, "DATOS_INVALIDOS", "Falta el nombre.");
        var ya = InvLista(recurso).FirstOrDefault(x => string.Equals(Txt(x["nombre"]), nombre, StringComparison.OrdinalIgnoreCase));
        var existia = ya is not null;
        if (ya is null)
        {
            var id = InvLista(recurso).Select(x => Lng(x["id"])).DefaultIfEmpty(0).Max() + 1;
            ya = new JsonObject { ["id"] = id, ["nombre"] = nombre };
            if (recurso == "unidades") ya["abreviatura"] = Txt(c["abreviatura"])?.Trim() is { Length: > 0 } abreviatura ? abreviatura : nombre;
            Publicar(recurso, id, ya);
        }
        return new JsonObject { [clave] = ya.DeepClone(), ["ya_existia"] = existia };
    }

    /// <summary>Copia los campos que se pueden fijar y revisa que el producto quede válido.</summary>
    JsonObject InvFijar(JsonObject producto, JsonObject cambios)
    {
        foreach (var k in CamposProducto)
            if (cambios.ContainsKey(k)) producto[k] = cambios[k]?.DeepClone();
        if (cambios.ContainsKey("controlstock")) producto["controla_stock"] = Bool(cambios["controlstock"]);
        var id = Lng(producto["id"]);
        var codigo = Txt(producto["codigo"]);
        if (string.IsNullOrWhiteSpace(Txt(producto["descripcion"])))
            throw new ErrorKErp(422, "DATOS_INVALIDOS", "El producto no tiene descripción.");
        if (Dec(producto["precio"]) < 0)
            throw new ErrorKErp(422, "DATOS_INVALIDOS", "El precio no puede ser negativo.");
        if (!string.IsNullOrWhiteSpace(codigo) && Registros("productos").Any(x => Lng(x["id"]) != id && Txt(x["codigo"]) == codigo))
            throw new ErrorKErp(422, "CODIGO_DUPLICADO", $"Ya existe un producto con el código {codigo}.");
        foreach (var (campo, lista) in new[] { ("impuesto_id", Lista("impuestos")), ("unidad_medida_id", InvLista("unidades")), ("categoria_id", InvLista("categorias")) })
            if (LngN(producto[campo]) is { } v && !lista.Any(x => Lng(x["id"]) == v))
                throw new ErrorKErp(422, "DATOS_INVALIDOS", $"No existe {campo} {v}.");
        return producto;
    }

    JsonObject InvProducto(string id) =>
        long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && Registro("productos", n) is JsonObject x ? x
        : throw new ErrorKErp(404, "PRODUCTO_NO_EXISTE", $"El producto {id} no existe.");

    decimal InvExistencia(long productoId) => Dec(Registro("stock", productoId)?["cantidad"]);

    /// <summary>El producto como lo da el inventario: con su existencia, y el control de existencia como "controlstock".</summary>
    JsonObject InvConExistencia(JsonObject producto)
    {
        var x = producto.DeepClone().AsObject();
        x["existencia"] = InvExistencia(Lng(producto["id"]));
        x["controlstock"] = Bool(producto["controla_stock"]);
        return x;
    }

    static JsonObject InvCuerpo(Peticion p) => p.Cuerpo as JsonObject ?? throw new ErrorKErp(422, "DATOS_INVALIDOS", "Faltan los datos.");
}
