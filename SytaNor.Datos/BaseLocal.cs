using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using SytaNor.Core.Abstracciones;
using SytaNor.Core.Api;
using SytaNor.Core.Clientes;
using SytaNor.Core.Firma;
using SytaNor.Core.Sincronizacion;
using SytaNor.Core.Ventas;
using Microsoft.Data.Sqlite;

namespace SytaNor.Datos;

/// <summary>
/// La copia local del catálogo y la cola de ventas pendientes de subir. Es la
/// segunda mitad de la promesa de que la venta nunca se detiene: si el internet o
/// el ERP caen, diez mil productos y la facturación siguen aquí mismo, en un
/// archivo de SQLite en la máquina del cajero. Sin red el módulo MVP no podía ni
/// abrir la lista de productos.
///
/// Tres reglas al tocarlo. <b>El catálogo se queda con lo último bueno</b>: el
/// cursor de un recurso solo avanza cuando se pidió completo y nada falló; si una
/// página vino vacía o el internet se cortó a medias, el cajero sigue vendiendo
/// con lo que ya tiene. <b>Lo emitido no tiene vuelta atrás</b>: una venta ya
/// firmada se puede subir muchas veces y el ERP la deduplica por UUID, pero jamás
/// se borra hasta que el ERP dice que llegó. Y la venta se registra entera o no
/// se registra: el folio se toma y la venta se graba en la misma transacción, así
/// el rango de comprobantes obedece a los que se emitieron y dos cajeros no pueden
/// tomar el mismo número.
/// </summary>
public sealed class BaseLocal : IAlmacenLocal, IAlmacenClientes, IAlmacenSubida, IAlmacenVentas
{
    private readonly string _cadena;

    private const string ColumnasCotizacion = """
        uuid, numero, origen, erp_id, erp_numero, cliente_id, cliente_nombre, fecha, valido_hasta, nota, estado, user_id, usuario,
        subtotal, descuento, itbis, total, pantalla, aprobada_en, factura_uuid, sincronizado_en, sync_error
        """;

    /// <summary>
    /// The limit counts string characters, for held sales and for quote screens alike.
    /// </summary>
    private const int MaxDatosEspera = 524288;

    // El tipo completo de un bloque: los e-CF lo guardan sin serie, los NCF con ella delante.
    internal const string CodigoBloqueSql = "(CASE WHEN serie = 'E' THEN tipo ELSE serie || tipo END)";

    /// <summary>
    /// The order must match the indexes in LeerVenta: 8 is the datos JSON, 9 the document and 14
    /// es_resumen.
    /// </summary>
    private const string ColumnasVenta =
        "uuid, turno_uuid, numero, encf, fecha, user_id, cliente_id, estado, datos, documento, xml, codigo_seguridad, fecha_firma, url_qr, es_resumen";

    /// <summary>
    /// The order must match LeerProducto. s.cantidad comes from a LEFT JOIN and can be NULL.
    /// </summary>
    private const string ColumnasProducto =
        "p.id, p.codigo, p.descripcion, p.precio, p.impuesto_id, p.es_pesado, s.cantidad, p.controla_stock, p.imagen_url, p.precio_2, p.precio_3";

    public string Ruta { get; }

    public BaseLocal(string ruta)
    {
        Ruta = ruta;
        // The folder is created before SQLite opens the file, so a path inside a missing folder
        // still works.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta))!);
        // Pooling lets the connection that Abrir creates for every operation reuse an open handle.
        // DefaultTimeout is the command timeout in seconds.
        _cadena = new SqliteConnectionStringBuilder
        {
            DataSource = ruta,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = true,
            DefaultTimeout = 30,
        }.ToString();
        // El cajón la crea, la migra y la sella: así los repositorios de abajo
        // nunca trabajan con un archivo sin forma o con una forma de otra versión.
        Migraciones.Aplicar(Abrir());
    }

    /// <summary>
    /// Una conexión lista para usar. SQLite la crea de nuevo en el instante en que
    /// se usa, así que no guardarla respeta la forma en que funciona la librería y
    /// deja que cada operación sea su propia unidad.<br/>
    /// <b>WAL</b> hace que leer una lista larísima no bloquee registrar una venta:
    /// en SQLite normal un SELECT toma un bloqueo de página por página, y un
    /// recorrido de cinco mil productos deja al cursor esperando el FINAL de ese
    /// recorrido para acomodar la venta recién facturada. Es exactamente la
    /// emergencia que esta base existe para resolver. <b>synchronous=NORMAL</b> es
    /// seguro con WAL (solo pierde lo más reciente ante un corte de luz) y evita un
    /// fsync por escritura. <b>busy_timeout</b> reintenta en vez de fallar de golpe
    /// si algo más toca el archivo: con un RETURNING dentro de una transacción,
    /// cualquier SQLITE_BUSY suelto es una venta que el cliente no se lleva.
    /// </summary>
    internal SqliteConnection Abrir()
    {
        var c = new SqliteConnection(_cadena);
        c.Open();
        using var pragma = c.CreateCommand();
        // foreign_keys and busy_timeout belong to the connection in SQLite, so they are set on
        // every open. busy_timeout is 5000 ms.
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; "
                             + "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery();
        return c;
    }
    // Todos los importes se guardan como el dato EXACTO de la DGII (la precisión
    // que sus XSD exigen), así que nada regresa de la base de datos ya redondeado.
    private static string Dec(decimal d) => d.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Invariant culture: "12.50" reads as 12.50 on any machine, and the decimal keeps its two
    /// places. Thousands separators and a sign are accepted, an exponent is not.
    /// </summary>
    internal static decimal Dec(string s) => decimal.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture);

    private static SqliteCommand Cmd(SqliteConnection c, string sql, SqliteTransaction? tx = null,
        params (string, object?)[] ps)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        // A null must go as DBNull.Value to be bound as SQL NULL.
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// The round-trip "O" format keeps the offset, and Fecha reads it back unchanged.
    /// </summary>
    private static string Iso(DateTimeOffset f) => f.ToString("O", CultureInfo.InvariantCulture);

    private static DateTimeOffset Fecha(string s) => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture);

    private static int Ejecutar(SqliteConnection c, SqliteTransaction? tx, string sql, params (string, object?)[] ps)
    {
        using var cmd = Cmd(c, sql, tx, ps);
        return cmd.ExecuteNonQuery();
    }

    // -------- Configuración local (el enlace con el ERP) --------

    public string? LeerConfig(string clave)
    {
        using var c = Abrir();
        using var cmd = Cmd(c, "SELECT valor FROM config WHERE clave = $c", null, ("$c", clave));
        return cmd.ExecuteScalar() as string;
    }

    public void GuardarConfig(string clave, string valor) => GuardarConfig(
        new Dictionary<string, string> { [clave] = valor });

    // Una llamada que cambia varias llaves a la vez (los dos secretos del enlace)
    // escribe o deshace las dos juntas.
    public void GuardarConfig(IReadOnlyDictionary<string, string?> valores)
    {
        using var c = Abrir();
        using var tx = c.BeginTransaction();
        foreach (var (clave, valor) in valores)
        {
            // A null value deletes the key instead of storing NULL. All keys commit or roll back
            // together.
            using var cmd = valor is null
                ? Cmd(c, "DELETE FROM config WHERE clave = $c", tx, ("$c", clave))
                : Cmd(c, """
                    INSERT INTO config(clave, valor) VALUES($c, $v)
                    ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor
                    """, tx, ("$c", clave), ("$v", valor));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // -------- Catálogo sincronizado y el cursor de cada recurso --------

    public string? Cursor(string recurso)
    {
        using var c = Abrir();
        using var cmd = Cmd(c, "SELECT cursor FROM cursores WHERE recurso = $r", null, ("$r", recurso));
        return cmd.ExecuteScalar() as string;
    }

    private static void GuardarCursor(SqliteConnection c, SqliteTransaction tx,
        string recurso, string cursor)
    {
        using var cmd = Cmd(c, """
            INSERT INTO cursores(recurso, cursor, actualizado_en) VALUES($r, $c, $t)
            ON CONFLICT(recurso) DO UPDATE SET cursor = excluded.cursor, actualizado_en = excluded.actualizado_en
            """, tx, ("$r", recurso), ("$c", cursor), ("$t", DateTimeOffset.Now.ToString("O")));
        cmd.ExecuteNonQuery();
    }

    // Los lotes comparten la misma espina: los renglones y el cursor se escriben en
    // la misma transacción, y un corte se queda en el cursor anterior.
    private void Aplicar<T>(string recurso, IReadOnlyList<T> items, string cursor,
        string sql, Action<SqliteParameterCollection, T> llenar)
    {
        using var c = Abrir();
        using var tx = c.BeginTransaction();
        // With no items, only the cursor is written.
        if (items.Count > 0)
        {
            using var cmd = Cmd(c, sql, tx);
            foreach (var x in items)
            {
                // One prepared command is reused: its parameters are cleared and refilled for each
                // row.
                cmd.Parameters.Clear();
                llenar(cmd.Parameters, x);
                cmd.ExecuteNonQuery();
            }
        }
        GuardarCursor(c, tx, recurso, cursor);
        tx.Commit();
    }

    public void AplicarProductos(IReadOnlyList<ProductoDto> items, string cursor)
    {
        // Las presentaciones (presentaciones) viajan como UNA lista aparte: se borran y vuelven
        // a escribir para el producto, y solo de los productos que vinieron —las
        // bajas no traen presentaciones. La columna `unidad` se guarda para
        // imprimirla en el ticket sin volver a internet.
        using var c = Abrir();
        using var tx = c.BeginTransaction();

        if (items.Count > 0)
        {
            using var cmd = Cmd(c, SqlProducto, tx);
            foreach (var x in items)
            {
                ParametrosProducto(cmd, x);
                cmd.ExecuteNonQuery();
                // A null list leaves the product's presentations as they are. An empty list
                // deletes them all.
                if (x.Presentaciones is null) continue;
                // The old presentations are deleted first, so one dropped by the ERP disappears.
                // ON CONFLICT(id) moves a presentation that now belongs to another product.
                using var borrar = Cmd(c, "DELETE FROM presentaciones WHERE producto_id = $p", tx, ("$p", x.Id));
                borrar.ExecuteNonQuery();
                foreach (var p in x.Presentaciones)
                {
                    // A blank barcode is stored as NULL, and others are trimmed so an exact scan
                    // matches.
                    using var ins = Cmd(c, """
                        INSERT INTO presentaciones(id, producto_id, nombre, factor, precio, codigo_barras, unidad)
                        VALUES($id, $p, $n, $f, $pr, $cb, $u)
                        ON CONFLICT(id) DO UPDATE SET producto_id = excluded.producto_id, nombre = excluded.nombre, factor = excluded.factor,
                            precio = excluded.precio, codigo_barras = excluded.codigo_barras, unidad = excluded.unidad
                        """, tx, ("$id", p.Id), ("$p", x.Id), ("$n", p.Nombre), ("$f", Dec(p.Factor)),
                        ("$pr", p.Precio is null ? null : Dec(p.Precio.Value)),
                        ("$cb", string.IsNullOrWhiteSpace(p.CodigoBarras) ? null : p.CodigoBarras.Trim()),
                        ("$u", p.Unidad));
                    ins.ExecuteNonQuery();
                }
            }
        }

        GuardarCursor(c, tx, "productos", cursor);
        tx.Commit();
    }

    /// <summary>
    /// El alta de un producto DESDE LA CAJA: se guarda junto con su existencia y se
    /// vende de inmediato, sin esperar a la siguiente sincronización.
    /// </summary>
    public void GuardarProductoDeCaja(ProductoDto x, decimal? existencia = null)
    {
        using var c = Abrir();
        using var tx = c.BeginTransaction();
        using (var cmd = Cmd(c, SqlProducto, tx))
        {
            ParametrosProducto(cmd, x);
            cmd.ExecuteNonQuery();
        }
        // Without existencia, the stock row is left untouched. With it, the count is replaced, not
        // added to.
        if (existencia is { } e)
        {
            using var ins = Cmd(c, """
                INSERT INTO stock(producto_id, cantidad) VALUES($p, $c)
                ON CONFLICT(producto_id) DO UPDATE SET cantidad = excluded.cantidad
                """, tx, ("$p", x.Id), ("$c", Dec(e)));
            ins.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // El servicio es OPCIONAL en el envío: un ERP viejo que todavía no lo manda no
    // debe borrar la marca local de un sello del sistema. COALESCE conserva el
    // valor actual cuando el mensaje no trae la propiedad.
    private const string SqlProducto = """
        INSERT INTO productos(id, codigo, codigo_balanza, descripcion, precio, impuesto_id, unidad_medida_id, categoria_id, imagen_url, activo, controla_stock, es_pesado, precio_2, precio_3, servicio)
        VALUES($id, $codigo, $balanza, $desc, $precio, $imp, $um, $cat, $img, $activo, $stock, $pesado, $p2, $p3, COALESCE($serv, 0))
        ON CONFLICT(id) DO UPDATE SET codigo = excluded.codigo, codigo_balanza = excluded.codigo_balanza, descripcion = excluded.descripcion,
            precio = excluded.precio, precio_2 = excluded.precio_2, precio_3 = excluded.precio_3, impuesto_id = excluded.impuesto_id, unidad_medida_id = excluded.unidad_medida_id,
            categoria_id = excluded.categoria_id, imagen_url = excluded.imagen_url, activo = excluded.activo,
            controla_stock = excluded.controla_stock, es_pesado = excluded.es_pesado,
            servicio = COALESCE($serv, productos.servicio)
        """;

    private static void ParametrosProducto(SqliteCommand cmd, ProductoDto x)
    {
        // Clearing first lets one command be reused for every product.
        cmd.Parameters.Clear();
        cmd.Parameters.AddWithValue("$id", x.Id);
        cmd.Parameters.AddWithValue("$codigo", x.Codigo ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$balanza", x.CodigoBalanza ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$desc", x.Descripcion);
        cmd.Parameters.AddWithValue("$precio", Dec(x.Precio));
        cmd.Parameters.AddWithValue("$imp", x.ImpuestoId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$um", x.UnidadMedidaId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$cat", x.CategoriaId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$img", x.ImagenUrl ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$activo", x.Activo);
        cmd.Parameters.AddWithValue("$stock", x.ControlaStock);
        cmd.Parameters.AddWithValue("$pesado", x.EsPesado);
        cmd.Parameters.AddWithValue("$p2", x.Precio2 is null ? DBNull.Value : Dec(x.Precio2.Value));
        cmd.Parameters.AddWithValue("$p3", x.Precio3 is null ? DBNull.Value : Dec(x.Precio3.Value));
        // A null Servicio binds NULL, so COALESCE in SqlProducto keeps the current mark.
        cmd.Parameters.AddWithValue("$serv", x.Servicio is null ? DBNull.Value : (x.Servicio.Value ? 1 : 0));
    }



    public void AplicarClientes(IReadOnlyList<ClienteDto> items, string cursor) => Aplicar("clientes", items, cursor,
        """
        INSERT INTO clientes(id, nombre, rnc_cedula, telefono, email, direccion, tipo_comprobante, limite_credito, activo, razon_social, nivel_precio)
        VALUES($id, $nombre, $rnc, $tel, $email, $dir, $tipo, $limite, $activo, $razon, $nivel)
        ON CONFLICT(id) DO UPDATE SET nombre = excluded.nombre, rnc_cedula = excluded.rnc_cedula, telefono = excluded.telefono, razon_social = excluded.razon_social, nivel_precio = excluded.nivel_precio,
            email = excluded.email, direccion = excluded.direccion, tipo_comprobante = excluded.tipo_comprobante,
            limite_credito = excluded.limite_credito, activo = excluded.activo
        """,
        (p, x) =>
        {
            p.AddWithValue("$id", x.Id);
            p.AddWithValue("$nombre", x.Nombre);
            p.AddWithValue("$rnc", x.RncCedula ?? (object)DBNull.Value);
            p.AddWithValue("$tel", x.Telefono ?? (object)DBNull.Value);
            p.AddWithValue("$email", x.Email ?? (object)DBNull.Value);
            p.AddWithValue("$dir", x.Direccion ?? (object)DBNull.Value);
            p.AddWithValue("$tipo", x.TipoComprobante ?? (object)DBNull.Value);
            p.AddWithValue("$razon", x.RazonSocial ?? (object)DBNull.Value);
            p.AddWithValue("$limite", Dec(x.LimiteCredito));
            p.AddWithValue("$activo", x.Activo);
            p.AddWithValue("$nivel", x.NivelPrecio ?? (object)DBNull.Value);
        });

    public void AplicarStock(IReadOnlyList<StockDto> items, string cursor) => Aplicar("stock", items, cursor,
        """
        INSERT INTO stock(producto_id, cantidad) VALUES($p, $c)
        ON CONFLICT(producto_id) DO UPDATE SET cantidad = excluded.cantidad
        """,
        (p, x) =>
        {
            p.AddWithValue("$p", x.ProductoId);
            p.AddWithValue("$c", Dec(x.Cantidad));
        });

    public void AplicarBajas(IReadOnlyList<BajaDto> items, string cursor)
    {
        using var c = Abrir();
        using var tx = c.BeginTransaction();
        foreach (var x in items)
        {
            // A product's presentations are deleted before the product. Its stock row is not
            // touched.
            var sql = x.Recurso switch
            {
                "productos" => "DELETE FROM presentaciones WHERE producto_id = $id; DELETE FROM productos WHERE id = $id",
                "clientes" => "DELETE FROM clientes WHERE id = $id",
                _ => null, // stock no tiene bajas, y un recurso desconocido no rompe nada
            };
            if (sql is null) continue;
            using var cmd = Cmd(c, sql, tx, ("$id", x.Id));
            cmd.ExecuteNonQuery();
        }
        // The cursor advances even when every item was skipped.
        GuardarCursor(c, tx, "bajas", cursor);
        tx.Commit();
    }

    public IReadOnlyDictionary<string, long> ContarCatalogo()
    {
        using var c = Abrir();
        using var cmd = Cmd(c, """
            SELECT (SELECT COUNT(*) FROM productos), (SELECT COUNT(*) FROM clientes), (SELECT COUNT(*) FROM stock)
            """);
        using var r = cmd.ExecuteReader();
        // A SELECT of scalar subqueries always returns one row.
        r.Read();
        return new Dictionary<string, long>
        {
            ["productos"] = r.GetInt64(0),
            ["clientes"] = r.GetInt64(1),
            ["stock"] = r.GetInt64(2),
        };
    }

    // -------- Lo que acredita al certificado y su cola de bloques --------

    public void GuardarCertificado(RespuestaCertificado r, string huellaLlave)
    {
        using var c = Abrir();
        // Single-row table: a new certificate replaces the one with id 1.
        using var cmd = Cmd(c, """
            INSERT INTO certificado(id, sellado, aad, emisor, serial, vence, huella_llave, recibido_en)
            VALUES(1, $s, $aad, $e, $serial, $vence, $huella, $t)
            ON CONFLICT(id) DO UPDATE SET sellado = excluded.sellado, aad = excluded.aad, emisor = excluded.emisor, serial = excluded.serial,
                vence = excluded.vence, huella_llave = excluded.huella_llave, recibido_en = excluded.recibido_en
            """, null,
            ("$s", JsonSerializer.Serialize(r.Sellado)),
            ("$aad", r.Aad),
            ("$e", JsonSerializer.Serialize(r.Emisor, BrariVikJson.Opciones)),
            ("$serial", r.Certificado.Serial),
            ("$vence", r.Certificado.Vence?.ToString("O")),
            ("$huella", huellaLlave),
            ("$t", DateTimeOffset.Now.ToString("O")));
        cmd.ExecuteNonQuery();
    }

    public CertificadoGuardado? LeerCertificado()
    {
        using var c = Abrir();
        using var cmd = Cmd(c, """
            SELECT sellado, aad, emisor, serial, vence, huella_llave, recibido_en FROM certificado WHERE id = 1
            """);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // Sellado uses default JSON options and the emisor uses BrariVikJson.Opciones, the same
        // pairing as when saving.
        return new CertificadoGuardado(
            JsonSerializer.Deserialize<Sellado>(r.GetString(0))!,
            r.GetString(1),
            JsonSerializer.Deserialize<EmisorInfo>(r.GetString(2), BrariVikJson.Opciones)!,
            r.IsDBNull(3) ? null : r.GetString(3),
            r.IsDBNull(4) ? null : DateTimeOffset.Parse(r.GetString(4), CultureInfo.InvariantCulture),
            r.GetString(5),
            DateTimeOffset.Parse(r.GetString(6), CultureInfo.InvariantCulture));
    }

    public void GuardarBloques(IEnumerable<PrestamoDto> bloques)
    {
        using var c = Abrir();
        using var tx = c.BeginTransaction();
        // Worked example for $sig: with Desde 100 and nothing consumed, (99) + 1 = 100. With
        // ConsumidoHasta 149, it is 150. On conflict, MAX keeps a local siguiente that is already
        // ahead of the one the ERP reports. Tipo, serie and desde are never changed on an existing
        // uuid.
        foreach (var b in bloques)
        {
            // Si el ERP trae un bloque que ya conocemos se actualiza (un NCF
            // vencido se renueva) y el siguiente no retrocede nunca: ahí hay
            // comprobantes ya prestados y ningún código los vuelve a asignar.
            using var cmd = Cmd(c, """
                INSERT INTO ncf_bloques(uuid, tipo, serie, desde, hasta, siguiente, fecha_vencimiento, recibido_en)
                VALUES($u, $tipo, $serie, $desde, $hasta, $sig, $vence, $t)
                ON CONFLICT(uuid) DO UPDATE SET hasta = excluded.hasta, fecha_vencimiento = excluded.fecha_vencimiento,
                    siguiente = MAX(ncf_bloques.siguiente, excluded.siguiente)
                """, tx,
                ("$u", b.Uuid), ("$tipo", b.Tipo), ("$serie", b.Serie), ("$desde", b.Desde), ("$hasta", b.Hasta),
                // El siguiente es el que sigue al último ya consumido; sin consumo, el inicio del bloque.
                ("$sig", (b.ConsumidoHasta ?? b.Desde - 1) + 1),
                ("$vence", b.FechaVencimiento), ("$t", DateTimeOffset.Now.ToString("O")));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public IReadOnlyList<BloqueNcf> Bloques()
    {
        using var c = Abrir();
        // Blocks are listed by type, then from the lowest range.
        using var cmd = Cmd(c, """
            SELECT uuid, tipo, serie, desde, hasta, siguiente, fecha_vencimiento FROM ncf_bloques ORDER BY tipo, desde
            """);
        using var r = cmd.ExecuteReader();
        var lista = new List<BloqueNcf>();
        while (r.Read())
            lista.Add(new BloqueNcf(
                r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetInt64(4),
                r.GetInt64(5), r.IsDBNull(6) ? null : r.GetString(6)));
        return lista;
    }

    /// <summary>
    /// Desemparejar: se olvidan el certificado, los bloques de comprobantes y las
    /// llaves del enlace (token protegido, dispositivo y último error). El catálogo,
    /// las ventas ya emitidas y la cola de pendientes se quedan.
    /// </summary>
    public void LimpiarVinculacion()
    {
        using var c = Abrir();
        using var tx = c.BeginTransaction();
        // One transaction: either all three deletes happen or none do.
        foreach (var sql in new[]
                 {
                     "DELETE FROM certificado",
                     "DELETE FROM ncf_bloques",
                     // El dispositivo se regenera: una base que volvió a vincularse
                     // es una instalación nueva ante el ERP.
                     "DELETE FROM config WHERE clave IN ('token_protegido', 'dispositivo_uuid', 'ultimo_error')",
                 })
        {
            using var cmd = Cmd(c, sql, tx);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // -------- Clientes: la venta no depende de internet --------

    /// <summary>
    /// Un cliente activo por su RNC o cédula, buscado en la copia local para que la
    /// venta no dependa de internet. Si hay varios, el de id mayor.
    /// </summary>
    public ClienteLocal? ClientePorRnc(string rnc)
    {
        using var c = Abrir();
        // ERP ids are positive, so an ERP row wins over an offline copy with the same RNC.
        using var cmd = Cmd(c, """
            SELECT id, nombre, rnc_cedula, tipo_comprobante, razon_social, nivel_precio FROM clientes
            WHERE rnc_cedula = $r AND activo = 1 ORDER BY id DESC LIMIT 1
            """, null, ("$r", rnc));
        using var r = cmd.ExecuteReader();
        return r.Read() ? LeerCliente(r) : null;
    }

    public ClienteLocal GuardarClienteRemoto(ClienteRemoto x)
    {
        using var c = Abrir();
        // An existing client keeps its credit limit. It is reactivated, and a null price level
        // keeps the current one.
        Ejecutar(c, null, """
            INSERT INTO clientes(id, nombre, rnc_cedula, telefono, email, direccion, tipo_comprobante, limite_credito, activo, razon_social, nivel_precio)
            VALUES($id, $n, $r, $t, $e, $d, $tipo, '0', 1, $rs, $nv)
            ON CONFLICT(id) DO UPDATE SET nombre = excluded.nombre, razon_social = excluded.razon_social, rnc_cedula = excluded.rnc_cedula, telefono = excluded.telefono,
                email = excluded.email, direccion = excluded.direccion, tipo_comprobante = excluded.tipo_comprobante, activo = 1,
                nivel_precio = COALESCE(excluded.nivel_precio, clientes.nivel_precio)
            """, ("$id", x.Id), ("$n", x.Nombre), ("$r", x.RncCedula), ("$t", x.Telefono),
            ("$e", x.Email), ("$d", x.Direccion), ("$tipo", x.TipoComprobante), ("$rs", x.RazonSocial),
            ("$nv", x.NivelPrecio));
        // The result is built from the input, not read back.
        return new ClienteLocal(x.Id, x.Nombre, x.RncCedula, x.TipoComprobante, x.RazonSocial, x.NivelPrecio);
    }

    /// <summary>
    /// Un id <b>negativo</b>: el ERP reserva los positivos para los que él devuelve,
    /// así que ninguno de los dos tiene que vigilar al otro. El siguiente es uno
    /// menos que el menor ya usado; el UUID lo identifica al subirlo.
    /// </summary>
    public ClienteLocal CrearClienteLocal(string uuid, SolicitudCliente s, long userId)
    {
        using var c = Abrir();
        // Immediate transaction, so the MIN read and the insert are not split by another writer.
        using var tx = c.BeginTransaction(deferred: false);

        long id;
        // The new id is one below the smallest id that is zero or less. An empty table or one with
        // only positive ids gives -1. A lowest id of -3 gives -4. The immediate transaction keeps
        // two callers from computing the same id.
        using (var min = Cmd(c, "SELECT MIN(COALESCE(MIN(id), 0), 0) - 1 FROM clientes", tx))
            id = Convert.ToInt64(min.ExecuteScalar(), CultureInfo.InvariantCulture);

        Ejecutar(c, tx, """
            INSERT INTO clientes(id, nombre, rnc_cedula, telefono, email, direccion, tipo_comprobante, limite_credito, activo, uuid, creado_por, creado_en, razon_social)
            VALUES($id, $n, $r, $t, $e, $d, $tipo, '0', 1, $u, $by, $f, $rs)
            """, ("$id", id), ("$n", s.Nombre), ("$r", s.RncCedula), ("$t", s.Telefono),
            ("$e", s.Email), ("$d", s.Direccion), ("$u", uuid), ("$by", userId),
            ("$f", Iso(DateTimeOffset.Now)), ("$tipo", s.TipoComprobante), ("$rs", s.RazonSocial));
        tx.Commit();
        return new ClienteLocal(id, s.Nombre, s.RncCedula, s.TipoComprobante, s.RazonSocial, null);
    }

    public IReadOnlyList<ClienteSubida> ClientesPorSubir()
    {
        using var c = Abrir();
        // ORDER BY id DESC sends -1 first, the oldest offline client. 200 per round.
        using var cmd = Cmd(c, """
            SELECT uuid, nombre, rnc_cedula, telefono, email, direccion, creado_por, tipo_comprobante, razon_social FROM clientes
            WHERE id < 0 AND remoto_id IS NULL AND uuid IS NOT NULL ORDER BY id DESC LIMIT 200
            """);
        using var r = cmd.ExecuteReader();
        var lista = new List<ClienteSubida>();
        // Una columna opcional: su texto o null.
        static string? Opc(int i, SqliteDataReader r) => r.IsDBNull(i) ? null : r.GetString(i);
        while (r.Read())
            lista.Add(new ClienteSubida(r.GetString(0), r.GetString(1), Opc(2, r), Opc(3, r),
                Opc(4, r), Opc(5, r), r.IsDBNull(6) ? null : r.GetInt64(6), Opc(7, r), Opc(8, r)));
        return lista;
    }

    /// <summary>
    /// El id para mandar AL ERP. Uno positivo ya es del ERP; uno negativo, creado
    /// sin conexión, se traduce al que el ERP le asignó, o null si todavía no subió.
    /// </summary>
    public long? IdEnErp(long id)
    {
        // Zero and negatives are looked up locally.
        if (id > 0) return id;
        return RemotoDeCliente(id);
    }

    private long? RemotoDeCliente(long id)
    {
        using var c = Abrir();
        using var cmd = Cmd(c, "SELECT remoto_id FROM clientes WHERE id = $i", null, ("$i", id));
        // A missing row or a NULL remoto_id both give null.
        return cmd.ExecuteScalar() is long remoto ? remoto : null;
    }

    /// <summary>
    /// Lo vendido EN EL TURNO actual, agrupado por hora. Sale de los REGISTROS LOCALES y no
    /// de los pendientes: sirve para saber a qué horas se llena la caja y no
    /// mandar al cajero a hacer el cierre en el pico.
    /// SQLite no agrupa un texto ISO por hora local, así que se pasa lo ya mínimo a la
    /// memoria: la fecha y el total de cada venta del turno.
    /// </summary>
    public IReadOnlyList<VentaHora> VentasPorHora(string turnoUuid)
    {
        var porHora = new SortedDictionary<int, (int Ventas, decimal Total)>();
        using var c = Abrir();
        using var cmd = Cmd(c, "SELECT fecha, total FROM ventas WHERE turno_uuid = $t",
            null, ("$t", turnoUuid));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Unreadable dates are skipped. The hour is the machine's local hour, and hours
            // without sales are absent.
            if (!DateTimeOffset.TryParse(r.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.None, out var f))
                continue;
            var h = f.ToLocalTime().Hour;
            var cur = porHora.GetValueOrDefault(h);
            porHora[h] = (cur.Ventas + 1, cur.Total + Dec(r.GetString(1)));
        }
        return porHora.Select(x => new VentaHora(x.Key, x.Value.Ventas, x.Value.Total)).ToList();
    }

    /// <summary>
    /// Lo más vendido del turno, por CANTIDAD. Es local y por el turno actual:
    /// coincide con el resumen del cierre y no le pregunta nada al ERP.
    /// </summary>
    public IReadOnlyList<ProductoVendido> MasVendidosDelTurno(string turnoUuid, int limite)
    {
        var porProducto = new Dictionary<long, (string Desc, decimal Cant, bool Pesado)>();
        using var c = Abrir();
        using var cmd = Cmd(c, """
            SELECT l.producto_id, COALESCE(p.descripcion, l.descripcion), l.cantidad, COALESCE(p.es_pesado, 0)
            FROM venta_lineas l JOIN ventas v ON v.uuid = l.venta_uuid LEFT JOIN productos p ON p.id = l.producto_id
            WHERE v.turno_uuid = $t AND l.producto_id IS NOT NULL
            """, null, ("$t", turnoUuid));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var id = r.GetInt64(0);
            var cant = Dec(r.GetString(2));
            // The first description seen for a product is kept. Quantities add across lines.
            porProducto[id] = porProducto.TryGetValue(id, out var ex) ? (ex.Desc, ex.Cant + cant, ex.Pesado)
                : (r.GetString(1), cant, r.GetInt64(3) == 1);
        }
        return porProducto.OrderByDescending(x => x.Value.Cant).ThenBy(x => x.Value.Desc).Take(limite)
            .Select(x => new ProductoVendido(x.Key, x.Value.Desc, x.Value.Cant, x.Value.Pesado)).ToList();
    }

    /// <summary>
    /// Lo facturado BAJO EL e-CF en el turno: las ventas cuyo comprobante empieza con E.
    /// </summary>
    public (int Cantidad, decimal Total) VentasElectronicas(string turnoUuid)
    {
        var cantidad = 0;
        var total = 0m;
        using var c = Abrir();
        using var cmd = Cmd(c,
            "SELECT total FROM ventas WHERE turno_uuid = $t AND encf LIKE 'E%'",
            null, ("$t", turnoUuid));
        using var r = cmd.ExecuteReader();
        while (r.Read()) { cantidad++; total += Dec(r.GetString(0)); }
        return (cantidad, total);
    }

    public IReadOnlyList<ProductoPorAcabarse> PorAcabarse(string turnoUuid, decimal hasta, int limite)
    {
        var productos = new List<ProductoPorAcabarse>();
        using var c = Abrir();
        using var cmd = Cmd(c, """
            SELECT DISTINCT p.id, p.descripcion, s.cantidad
            FROM venta_lineas l JOIN ventas v ON v.uuid = l.venta_uuid
            JOIN productos p ON p.id = l.producto_id JOIN stock s ON s.producto_id = p.id
            WHERE v.turno_uuid = $t AND p.controla_stock = 1
            """, null, ("$t", turnoUuid));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var stock = Dec(r.GetString(2));
            // The cutoff is inclusive: with hasta 5, a stock of 5 is listed. Products with no
            // stock row are not.
            if (stock <= hasta) productos.Add(new(r.GetInt64(0), r.GetString(1), stock));
        }
        return productos.OrderBy(x => x.Stock).ThenBy(x => x.Descripcion).Take(limite).ToList();
    }
#region COTIZACIONES
    // -------- Cotizaciones: un documento que NO es un comprobante fiscal --------

    private static readonly string[] TablasDeEmpresa =
    [
        "venta_pagos", "venta_lineas", "ventas", "devoluciones", "movimientos", "turnos",
        "ventas_espera", "contadores", "stock", "productos", "clientes", "cursores",
        "certificado", "ncf_bloques", "autorizaciones", "cotizaciones",
    ];
    /// <summary>
    /// Indexes follow the column list of the SELECTs in Cotizacion and Cotizaciones.
    /// </summary>
    private static CotizacionLocal LeerCotizacion(SqliteDataReader r) =>
        new(
        Uuid:          r.GetString(0),
        Numero:        r.GetString(1),
        Origen:        r.GetString(2),
        ErpId:         r.IsDBNull(3)  ? null : r.GetInt64(3),
        ErpNumero:     r.IsDBNull(4)  ? null : r.GetString(4),
        ClienteId:     r.IsDBNull(5)  ? null : r.GetInt64(5),
        ClienteNombre: r.IsDBNull(6)  ? null : r.GetString(6),
        Fecha:         Fecha(r.GetString(7)),
        ValidoHasta:   Fecha(r.GetString(8)),
        Nota:          r.IsDBNull(9)  ? null : r.GetString(9),
        Estado:        r.GetString(10),
        UserId:        r.GetInt64(11),
        Usuario:       r.IsDBNull(12) ? null : r.GetString(12),
        Subtotal:      Dec(r.GetString(13)),
        Descuento:     Dec(r.GetString(14)),
        Itbis:         Dec(r.GetString(15)),
        Total:         Dec(r.GetString(16)),
        Pantalla:      r.IsDBNull(17) ? null : r.GetString(17),
        AprobadaEn:    r.IsDBNull(18) ? null : Fecha(r.GetString(18)),
        FacturaUuid:   r.IsDBNull(19) ? null : r.GetString(19),
        SincronizadoEn: r.IsDBNull(20) ? null : Fecha(r.GetString(20)),
        SyncError:     r.IsDBNull(21) ? null : r.GetString(21));

    /// <summary>
    /// The prefix uses the date's own offset. With the last number ending "-007", the next is
    /// "-008". No match, or a suffix that is not plain digits, starts again at "001".
    /// </summary>
    private static string NumeroCotizacion(SqliteConnection c, SqliteTransaction tx, DateTimeOffset fecha)
    {
        var prefijo = $"CT-{fecha:yyMMdd}-";
        using var cmd = Cmd(c,
            "SELECT numero FROM cotizaciones WHERE numero LIKE $p ORDER BY numero DESC LIMIT 1",
            tx, ("$p", prefijo + "%"));
        var ultimo = cmd.ExecuteScalar() as string;
        var consecutivo = ultimo is not null
            && int.TryParse(ultimo[prefijo.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                ? n + 1 : 1;
        return prefijo + consecutivo.ToString("000", CultureInfo.InvariantCulture);
    }

    public CotizacionLocal GuardarCotizacion(string? uuid, long? clienteId, string? clienteNombre,
        DateTimeOffset validoHasta, string? nota, long userId, string? usuario, decimal subtotal,
        decimal descuento, decimal itbis, decimal total, string? pantalla, string lineasJson)
    {
        // Only pantalla is size-checked. The limit counts characters, not bytes.
        if (pantalla is not null && pantalla.Length > MaxDatosEspera)
            throw new ArgumentException("La cotización es demasiado grande.");

        using var c = Abrir();
        using var tx = c.BeginTransaction(deferred: false);
        var ahora = DateTimeOffset.Now;

        if (uuid is not null)
        {
            // Solo un BORRADOR se reescribe: una aprobada ya salió a la venta y una
            // facturada ya no existe para el cliente.
            using var estado = Cmd(c, "SELECT estado FROM cotizaciones WHERE uuid = $u", tx, ("$u", uuid));
            // A uuid that no longer exists throws ArgumentException. Any state other than BORRADOR
            // throws InvalidOperationException.
            var e = estado.ExecuteScalar() as string
                ?? throw new ArgumentException("La cotización ya no existe.");
            if (e != "BORRADOR")
                throw new InvalidOperationException("Solo se puede modificar una cotización en borrador.");

            // Editing keeps numero, fecha, origen and estado as they were.
            Ejecutar(c, tx, """
                UPDATE cotizaciones SET cliente_id = $ci, cliente_nombre = $cn, valido_hasta = $v, nota = $n, user_id = $us, usuario = $un,
                    subtotal = $s, descuento = $d, itbis = $i, total = $t, pantalla = $p, lineas_subida = $l, actualizado_en = $a WHERE uuid = $u
                """, ("$ci", clienteId), ("$cn", clienteNombre), ("$v", Iso(validoHasta)), ("$n", nota),
                ("$us", userId), ("$un", usuario), ("$s", Dec(subtotal)), ("$d", Dec(descuento)), ("$i", Dec(itbis)),
                ("$t", Dec(total)), ("$p", pantalla), ("$l", lineasJson), ("$a", Iso(ahora)), ("$u", uuid));
        }
        else
        {
            uuid = Guid.NewGuid().ToString();
            Ejecutar(c, tx, """
                INSERT INTO cotizaciones(uuid, numero, origen, cliente_id, cliente_nombre, fecha, valido_hasta, nota, estado, user_id, usuario,
                    subtotal, descuento, itbis, total, pantalla, lineas_subida, actualizado_en)
                VALUES($u, $num, 'SYTANOR', $ci, $cn, $f, $v, $n, 'BORRADOR', $us, $un, $s, $d, $i, $t, $p, $l, $f)
                """, ("$u", uuid), ("$num", NumeroCotizacion(c, tx, ahora)), ("$ci", clienteId), ("$cn", clienteNombre),
                ("$f", Iso(ahora)), ("$v", Iso(validoHasta)), ("$n", nota), ("$us", userId), ("$un", usuario),
                ("$s", Dec(subtotal)), ("$d", Dec(descuento)), ("$i", Dec(itbis)), ("$t", Dec(total)),
                ("$p", pantalla), ("$l", lineasJson));
        }

        tx.Commit();
        // The row is read back on a new connection after Commit.
        return Cotizacion(uuid)!;
    }

    public CotizacionLocal? Cotizacion(string uuid)
    {
        using var c = Abrir();
        using var cmd = Cmd(c, """
            SELECT uuid, numero, origen, erp_id, erp_numero, cliente_id, cliente_nombre, fecha, valido_hasta, nota, estado, user_id, usuario,
            subtotal, descuento, itbis, total, pantalla, aprobada_en, factura_uuid, sincronizado_en, sync_error FROM cotizaciones WHERE uuid = $u
            """, null, ("$u", uuid));
        using var r = cmd.ExecuteReader();
        return r.Read() ? LeerCotizacion(r) : null;
    }

    public IReadOnlyList<CotizacionLocal> Cotizaciones(string? texto, string? estado, int limite = 100)
    {
        using var c = Abrir();
        // Blank text or estado means no filter on that field.
        var f = string.IsNullOrWhiteSpace(texto) ? null : "%" + texto.Trim() + "%";
        using var cmd = Cmd(c, """
            SELECT uuid, numero, origen, erp_id, erp_numero, cliente_id, cliente_nombre, fecha, valido_hasta, nota, estado, user_id, usuario,
            subtotal, descuento, itbis, total, pantalla, aprobada_en, factura_uuid, sincronizado_en, sync_error FROM cotizaciones
            WHERE ($e IS NULL OR estado = $e)
              AND ($t IS NULL OR numero LIKE $t OR erp_numero LIKE $t OR cliente_nombre LIKE $t)
            ORDER BY fecha DESC LIMIT $l
            """, null, ("$e", string.IsNullOrWhiteSpace(estado) ? null : estado), ("$t", f), ("$l", limite));
        using var r = cmd.ExecuteReader();
        var lista = new List<CotizacionLocal>();
        while (r.Read()) lista.Add(LeerCotizacion(r));
        return lista;
    }

    public List<LineaSubida> LineasCotizacion(string uuid)
    {
        using var c = Abrir();
        using var cmd = Cmd(c, "SELECT lineas_subida FROM cotizaciones WHERE uuid = $u", null, ("$u", uuid));
        // A missing quote, or one with no lines saved, gives an empty list.
        return cmd.ExecuteScalar() is string json
            ? JsonSerializer.Deserialize<List<LineaSubida>>(json, BrariVikJson.Opciones) ?? []
            : [];
    }

    /// <summary>
    /// Aprobar es el paso que la autoriza: re-marca como pendiente de subir, porque el
    /// ERP tiene que SABER que se aprobó.
    /// </summary>
    public CotizacionLocal AprobarCotizacion(string uuid)
    {
        using var c = Abrir();
        // Only a draft is approved, and exactly one row must change. Clearing sincronizado_en and
        // sync_error puts it back in the upload queue.
        var n = Ejecutar(c, null, """
            UPDATE cotizaciones SET estado = 'APROBADA', aprobada_en = $a, actualizado_en = $a, sincronizado_en = NULL, sync_error = NULL
            WHERE uuid = $u AND estado = 'BORRADOR'
            """, ("$a", Iso(DateTimeOffset.Now)), ("$u", uuid));
        if (n != 1) throw new InvalidOperationException("Solo se puede aprobar una cotización en borrador.");
        return Cotizacion(uuid)!;
    }

    public bool RechazarCotizacion(string uuid)
    {
        using var c = Abrir();
        // The result is false for an unknown uuid or a quote that is not a draft. A rejected quote
        // never enters the upload queue, which needs aprobada_en.
        return Ejecutar(c, null, """
            UPDATE cotizaciones SET estado = 'RECHAZADA', actualizado_en = $a WHERE uuid = $u AND estado = 'BORRADOR'
            """, ("$a", Iso(DateTimeOffset.Now)), ("$u", uuid)) == 1;
    }

    public bool EliminarCotizacion(string uuid)
    {
        using var c = Abrir();
        // Only a quote that was never approved, in draft or rejected, can be deleted. Otherwise
        // the result is false.
        return Ejecutar(c, null,
            "DELETE FROM cotizaciones WHERE uuid = $u AND estado IN ('BORRADOR', 'RECHAZADA') AND aprobada_en IS NULL",
            ("$u", uuid)) == 1;
    }

    /// <summary>
    /// Cierra una cotización ya convertida en venta.
    /// </summary>
    public void FacturarCotizacion(string uuid, string facturaUuid)
    {
        using var c = Abrir();
        Ejecutar(c, null, """
            UPDATE cotizaciones SET estado = 'FACTURADA', factura_uuid = $f, actualizado_en = $a,
                   sincronizado_en = CASE WHEN aprobada_en IS NULL THEN sincronizado_en ELSE NULL END
            WHERE uuid = $u AND estado IN ('BORRADOR', 'APROBADA')
            """, ("$f", facturaUuid), ("$a", Iso(DateTimeOffset.Now)), ("$u", uuid));
    }

    /// <summary>
    /// Marca como facturada UNA cotización del ERP. Si ya está aquí con su UUID se
    /// actualiza esa fila; si no, se guarda con su UUID o, sin él, con una clave
    /// armada con su Id del ERP, así una repetición no crea un duplicado.
    /// </summary>
    public void FacturarCotizacionErp(long erpId, string? erpUuid, string? erpNumero,
        long? clienteId, string? clienteNombre, decimal total, long userId, string? usuario,
        string? facturaUuid)
    {
        using var c = Abrir();
        var ahora = Iso(DateTimeOffset.Now);
        // A row is updated only when erpUuid matches an existing quote. If erpUuid is null or
        // matches nothing, the INSERT below runs.
        if (erpUuid is not null && Ejecutar(c, null, """
            UPDATE cotizaciones SET estado = 'FACTURADA', factura_uuid = $f, erp_id = $id, erp_numero = $num,
                   actualizado_en = $a, sincronizado_en = NULL
            WHERE uuid = $u
            """, ("$f", facturaUuid), ("$id", erpId), ("$num", erpNumero), ("$a", ahora), ("$u", erpUuid)) == 1)
            return;

        // REPLACE deletes the row with the same uuid and writes a fresh one. A repeat therefore
        // overwrites instead of duplicating. Without a UUID the key is built from the ERP id:
        // erpId 42 gives "erp-42". Dates all become now, and only the total is kept; the other
        // amounts are '0'. sincronizado_en is left NULL, so the row joins the upload queue.
        Ejecutar(c, null, """
            INSERT OR REPLACE INTO cotizaciones(uuid, numero, origen, erp_id, erp_numero, cliente_id, cliente_nombre, fecha, valido_hasta, estado,
                user_id, usuario, subtotal, descuento, itbis, total, aprobada_en, factura_uuid, actualizado_en)
            VALUES($u, $num, 'ERP', $id, $num, $ci, $cn, $a, $a, 'FACTURADA', $us, $un, '0', '0', '0', $t, $a, $f, $a)
            """, ("$u", erpUuid ?? $"erp-{erpId}"), ("$num", erpNumero), ("$id", erpId), ("$ci", clienteId),
            ("$cn", clienteNombre), ("$a", ahora), ("$us", userId), ("$un", usuario), ("$t", Dec(total)), ("$f", facturaUuid));
    }

    /// <summary>
    /// Lo que hay que mandar al ERP: las cotizaciones aprobadas o facturadas que aún
    /// no subieron. Las del ERP van solo con su estado; las de aquí, completas con
    /// sus líneas. 50 por vuelta.
    /// </summary>
    public IReadOnlyList<CotizacionSubida> CotizacionesPorSubir()
    {
        // Local quotes need their lines saved. Negative client ids wait for remoto_id and are then
        // swapped for it, each lookup on its own connection. 50 per round, oldest change first.
        using var c = Abrir();
        using var cmd = Cmd(c, """
            SELECT uuid, numero, origen, erp_id, cliente_id, fecha, valido_hasta, nota, estado, user_id, subtotal, descuento, itbis, total, lineas_subida
            FROM cotizaciones
            WHERE sincronizado_en IS NULL AND estado IN ('APROBADA', 'FACTURADA') AND aprobada_en IS NOT NULL
              AND (origen = 'ERP' OR lineas_subida IS NOT NULL)
              -- cliente creado sin conexión: espera a que suba
              AND (cliente_id IS NULL OR cliente_id > 0 OR EXISTS (SELECT 1 FROM clientes k WHERE k.id = cotizaciones.cliente_id AND k.remoto_id IS NOT NULL))
            ORDER BY actualizado_en LIMIT 50
            """);
        using var r = cmd.ExecuteReader();
        var lista = new List<CotizacionSubida>();
        static string? Opc(int i, SqliteDataReader r) => r.IsDBNull(i) ? null : r.GetString(i);
        // ERP-origin quotes go with only uuid, number, estado and ERP id.
        while (r.Read())
            if (r.GetString(2) == "ERP")
                // Las del ERP se devuelven por su UUID: el ERP las encuentra por él,
                // sin precios ni líneas.
                lista.Add(new CotizacionSubida(r.GetString(0), r.GetString(1), r.GetString(8),
                    r.IsDBNull(3) ? null : r.GetInt64(3), null, null, null, null, null, null, null, null, null, null));
            else
                lista.Add(new CotizacionSubida(
                    Uuid: r.GetString(0), Numero: r.GetString(1), Estado: r.GetString(8),
                    ErpId: null,
                    ClienteId: r.IsDBNull(4) ? null : r.GetInt64(4), UserId: r.GetInt64(9),
                    Fecha: Fecha(r.GetString(5)), ValidoHasta: Fecha(r.GetString(6)), Nota: Opc(7, r),
                    Subtotal: Dec(r.GetString(10)), Descuento: Dec(r.GetString(11)),
                    Itbis: Dec(r.GetString(12)), Total: Dec(r.GetString(13)),
                    Lineas: JsonSerializer.Deserialize<List<LineaSubida>>(r.GetString(14), BrariVikJson.Opciones) ?? []));
        // Los clientes que se registraron sin conexión ya tienen su número del ERP
        // y van con él.
        return lista.Select(q => q.ClienteId is < 0 and var neg ? q with { ClienteId = RemotoDeCliente(neg) } : q).ToList();
    }
#endregion

    // -------- DEVOLUCIONES (tipo 34) --------

    private const string ColumnasDevolucion = """
        uuid, turno_uuid, numero, encf, fecha, user_id, reembolso, estado, datos, documento, xml, codigo_seguridad, fecha_firma, url_qr
        """;

    /// <summary>Respaldo de lo que la DGII exige en la nota: la factura de origen y el motivo.</summary>
    private sealed record DatosDevolucion(
        FacturaOrigen Factura, string Motivo, string ReembolsoReferencia, TotalesDevolucion Totales);

    /// <summary>Lo que se guarda de una venta además de sus columnas.</summary>
    private sealed record DatosVenta(
        TotalesVenta Totales, ResultadoPagos Pagos, decimal DescuentoGlobalPct, string? ClienteNombre,
        string? ClienteRnc, Dictionary<long, string>? Referencias, List<PagoTarjeta>? Tarjetas = null);

    public DevolucionLocal RegistrarDevolucion(string prefijo,
        Func<NumerosAsignados, DevolucionLocal> armar, string tipo = "34")
    {
        using var c = Abrir();
        using var tx = c.BeginTransaction(deferred: false);

        // This is the same filter and order as RegistrarVenta. date('now','localtime') is a
        // 'YYYY-MM-DD' text, so expiry is compared as text, and a block is still usable on its
        // expiry day. ORDER BY desde spends the lowest range first.
        using var pedir = Cmd(c, $"""
            SELECT uuid, serie, siguiente, tipo FROM ncf_bloques
            WHERE {CodigoBloqueSql} = $t AND siguiente <= hasta AND (fecha_vencimiento IS NULL OR fecha_vencimiento >= date('now', 'localtime'))
            ORDER BY desde LIMIT 1
            """, tx, ("$t", tipo));
        using var r = pedir.ExecuteReader();
        if (!r.Read()) throw new SinComprobantesException(tipo);
        var (bloque, serie, secuencia, tipoBloque) = (r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetString(3));
        // The reader is closed before the same row is written on this connection and transaction.
        r.Dispose();

        // This uses the same compare-and-advance as the sale. The WHERE repeats the value just
        // read, so only one writer can move the block from a given siguiente.
        if (Ejecutar(c, tx, "UPDATE ncf_bloques SET siguiente = siguiente + 1 WHERE uuid = $u AND siguiente = $s",
            ("$u", bloque), ("$s", secuencia)) != 1)
            throw new InvalidOperationException("Otro proceso tomó el mismo comprobante. Intente de nuevo.");

        // El numerador de las notas es APARTE del de las ventas: "NC-" y "FAC-" tienen su propio correlativo.
        var llave = "nota:" + prefijo;
        // The counter is per prefix and separate from the sales counter. The first note for prefix
        // "A" uses key "nota:A", gets 1 and is numbered "ANC-000001". D6 pads to six digits and
        // grows past 999999 without cutting.
        Ejecutar(c, tx, "INSERT INTO contadores(clave, valor) VALUES($k, 1) ON CONFLICT(clave) DO UPDATE SET valor = valor + 1", ("$k", llave));
        long consecutivo;
        using (var cnt = Cmd(c, "SELECT valor FROM contadores WHERE clave = $k", tx, ("$k", llave)))
            consecutivo = Convert.ToInt64(cnt.ExecuteScalar(), CultureInfo.InvariantCulture);

        var encf = ArmarNcf(serie, tipoBloque, secuencia);
        // armar runs inside the transaction. If it throws, the block number, the "nota:" counter
        // and the stock changes all roll back.
        var devolucion = armar(new NumerosAsignados(encf, $"{prefijo}NC-{consecutivo:D6}", bloque, null));

        // Any estado other than "FIRMADA" is stored as PENDIENTE_FIRMA.
        Ejecutar(c, tx, """
            INSERT INTO devoluciones(uuid, turno_uuid, numero, encf, bloque_uuid, fecha, user_id, factura_encf, reembolso, total, estado, datos, documento)
            VALUES($u, $t, $n, $e, $b, $f, $user, $fe, $r, $tot, $est, $d, $doc)
            """,
            ("$u", devolucion.Uuid), ("$t", devolucion.TurnoUuid), ("$n", devolucion.Numero),
            ("$e", devolucion.Encf), ("$b", bloque), ("$f", Iso(devolucion.Fecha)), ("$user", devolucion.UserId),
            ("$fe", devolucion.Factura.Encf), ("$r", devolucion.Reembolso), ("$tot", Dec(devolucion.Totales.Total)),
            ("$est", devolucion.Estado == "FIRMADA" ? "FIRMADA" : "PENDIENTE_FIRMA"),
            ("$d", JsonSerializer.Serialize(new DatosDevolucion(
                devolucion.Factura, devolucion.Motivo, devolucion.ReembolsoReferencia, devolucion.Totales))),
            ("$doc", devolucion.Documento.ToJsonString()));

        // El stock vuelve a entrar.
        foreach (var l in devolucion.Totales.Lineas.Where(x => x.ProductoId is not null))
        {
            long pid = l.ProductoId!.Value;
            // Returned stock is added in base units. Two boxes with factor 12 add 24. A factor of
            // zero or less counts as 1. A product with no stock row starts from 0.
            decimal actual;
            using (var leer = Cmd(c, "SELECT cantidad FROM stock WHERE producto_id = $p", tx, ("$p", pid)))
                actual = Dec(leer.ExecuteScalar() as string ?? "0");
            Ejecutar(c, tx, """
                INSERT INTO stock(producto_id, cantidad) VALUES($p, $c)
                ON CONFLICT(producto_id) DO UPDATE SET cantidad = excluded.cantidad
                """, ("$p", pid), ("$c", Dec(actual + l.Cantidad * (l.Factor > 0 ? l.Factor : 1))));
        }

        tx.Commit();
        return devolucion;
    }

    public void GuardarFirmaDevolucion(string uuid, ResultadoFirma f)
    {
        using var c = Abrir();
        // Only a return that is pending signature is signed. A second call, or an unknown uuid,
        // throws.
        if (Ejecutar(c, null, """
            UPDATE devoluciones SET estado = 'FIRMADA', xml = $x, codigo_seguridad = $c, fecha_firma = $f, url_qr = $q
            WHERE uuid = $u AND estado = 'PENDIENTE_FIRMA'
            """, ("$x", f.Xml), ("$c", f.CodigoSeguridad), ("$f", f.FechaHoraFirma), ("$q", f.UrlQr), ("$u", uuid)) == 0)
            throw new InvalidOperationException("La devolución no existe o ya estaba firmada.");
    }

    private List<DevolucionLocal> ConsultarDevoluciones(string where, params (string, object?)[] ps)
    {
        using var c = Abrir();
        // where is pasted into the SQL. Callers pass fixed text, and values go through parameters.
        using var cmd = Cmd(c, $"SELECT {ColumnasDevolucion} FROM devoluciones WHERE {where}", null, ps);
        using var r = cmd.ExecuteReader();
        var lista = new List<DevolucionLocal>();
        while (r.Read())
        {
            // DatosDevolucion is read with default JSON options, the same ones used to write it in
            // RegistrarDevolucion. Renaming a property leaves it unread in existing rows.
            var d = JsonSerializer.Deserialize<DatosDevolucion>(r.GetString(8))!;
            lista.Add(new DevolucionLocal(
                r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                Fecha(r.GetString(4)), r.GetInt64(5), d.Factura, d.Motivo, r.GetString(6), d.ReembolsoReferencia,
                d.Totales, r.GetString(7), JsonNode.Parse(r.GetString(9))!.AsObject(),
                r.IsDBNull(10) ? null : r.GetString(10), r.IsDBNull(11) ? null : r.GetString(11),
                r.IsDBNull(12) ? null : r.GetString(12), r.IsDBNull(13) ? null : r.GetString(13)));
        }
        return lista;
    }

    public DevolucionLocal? Devolucion(string uuid) =>
        ConsultarDevoluciones("uuid = $u", ("$u", uuid)).FirstOrDefault();

    public IReadOnlyList<DevolucionLocal> DevolucionesPendientesDeFirma() =>
        ConsultarDevoluciones("estado = 'PENDIENTE_FIRMA' ORDER BY fecha");

    public IReadOnlyList<DevolucionLocal> DevolucionesDelTurno(string turnoUuid, int limite = 50) =>
        ConsultarDevoluciones("turno_uuid = $t ORDER BY fecha DESC LIMIT $l", ("$t", turnoUuid), ("$l", limite));

    public IReadOnlyList<DevolucionLocal> DevolucionesPorSubir(int limite) =>
        ConsultarDevoluciones("estado = 'FIRMADA' AND sincronizado_en IS NULL ORDER BY fecha LIMIT $l", ("$l", limite));

    /// <summary>
    /// La factura de origen y las lineas YA devueltas, para que la nota en un PC
    /// que no alcanza internet se calcule igual que en la API — y con el mismo tope.
    /// Es local: la venta se emitió en este mismo equipo.
    /// </summary>
    public FacturaOrigen? FacturaLocal(string encfONumero)
    {
        // The lookup is trimmed and upper-cased, and matches either the comprobante or the ticket
        // number. Only a signed sale counts.
        var venta = ConsultarVentas(
            "(encf = $q OR numero = $q) AND estado = 'FIRMADA'",
            ("$q", encfONumero.Trim().ToUpperInvariant())).FirstOrDefault();
        if (venta is null) return null;

        var previas = ConsultarDevoluciones("factura_encf = $e", ("$e", venta.Encf));
        // The date is the clock date of the stored offset, with no conversion to the machine's
        // zone.
        return new FacturaOrigen(venta.Encf, venta.Numero, DateOnly.FromDateTime(venta.Fecha.DateTime), venta.ClienteId,
            venta.ClienteNombre, venta.ClienteRnc, venta.Totales.Total,
            previas.Sum(p => p.Totales.Total),
            venta.Totales.Lineas.Select(l => new LineaFacturaOrigen(
                l.Origen.ProductoId, l.Origen.Descripcion, l.Origen.Cantidad,
                previas.SelectMany(p => p.Totales.Lineas)
                    .Where(p => p.ProductoId == l.Origen.ProductoId && p.Descripcion == l.Origen.Descripcion && p.PresentacionId == l.Origen.PresentacionId)
                    .Sum(p => p.Cantidad),
                l.Origen.Precio, l.DescuentoMonto, l.Impuesto, l.Total,
                l.Origen.PresentacionId, l.Origen.Presentacion, l.Origen.Factor, l.Origen.UnidadMedida)).ToList(),
            true, venta.Pagos.Saldo > 0.05m);
    }

    /// <summary>Las devoluciones de un turno: cuántas, su total y lo reembolsado en efectivo.</summary>
    internal (int Cantidad, decimal Total, decimal Efectivo) DevolucionesDeTurno(SqliteConnection c, string turnoUuid)
    {
        var cantidad = 0;
        decimal total = 0, efectivo = 0;
        // This runs on the caller's connection and outside any transaction. Only reembolso exactly
        // "EFECTIVO" counts as cash.
        using var cmd = Cmd(c, "SELECT reembolso, total FROM devoluciones WHERE turno_uuid = $u", null, ("$u", turnoUuid));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            cantidad++;
            var monto = Dec(r.GetString(1));
            total += monto;
            if (r.GetString(0) == "EFECTIVO") efectivo += monto;
        }
        return (cantidad, total, efectivo);
    }
#region TURNO / VENTAS
    // -------- Turno y ventas --------

    public Turno? TurnoAbierto()
    {
        using var c = Abrir();
        // At most one open shift is expected; the first row read is returned.
        using var cmd = Cmd(c,
            "SELECT uuid, user_id, usuario, abierto_en, fondo, estado FROM turnos WHERE estado = 'ABIERTO'");
        using var r = cmd.ExecuteReader();
        return r.Read()
            ? new Turno(r.GetString(0), r.GetInt64(1), r.GetString(2), Fecha(r.GetString(3)), Dec(r.GetString(4)), r.GetString(5))
            : null;
    }

    public void AbrirTurno(Turno t)
    {
        using var c = Abrir();
        Ejecutar(c, null,
            "INSERT INTO turnos(uuid, user_id, usuario, abierto_en, fondo, estado) VALUES($u, $user, $n, $a, $f, 'ABIERTO')",
            ("$u", t.Uuid), ("$user", t.UserId), ("$n", t.Usuario), ("$a", Iso(t.AbiertoEn)), ("$f", Dec(t.Fondo)));
    }

    public void CerrarTurno(string uuid, decimal? contado, decimal esperado)
    {
        using var c = Abrir();
        // Closing a shift that is not open throws. A null count is stored as NULL.
        if (Ejecutar(c, null, """
            UPDATE turnos SET estado = 'CERRADO', cerrado_en = $t, contado = $c, esperado = $e WHERE uuid = $u AND estado = 'ABIERTO'
            """, ("$t", Iso(DateTimeOffset.Now)), ("$c", contado is null ? null : Dec(contado.Value)),
            ("$e", Dec(esperado)), ("$u", uuid)) == 0)
            throw new InvalidOperationException("El turno no está abierto.");
    }

    public void RegistrarMovimiento(MovimientoCaja m)
    {
        using var c = Abrir();
        Ejecutar(c, null,
            "INSERT INTO movimientos(uuid, turno_uuid, tipo, monto, descripcion, user_id, fecha) VALUES($u, $t, $tipo, $m, $d, $user, $f)",
            ("$u", m.Uuid), ("$t", m.TurnoUuid), ("$tipo", m.Tipo), ("$m", Dec(m.Monto)),
            ("$d", m.Descripcion), ("$user", m.UserId), ("$f", Iso(m.Fecha)));
    }

    public bool RegistrarMovimientoYaSubido(MovimientoCaja m)
    {
        // A movement that already exists in the ERP gets its own date as sincronizado_en, so it
        // never enters the upload queue. The return is true only when the row is new.
        using var c = Abrir();
        // Ya está en el ERP: se guarda como subido y, si ya existía, no se duplica.
        return Ejecutar(c, null, """
            INSERT OR IGNORE INTO movimientos(uuid, turno_uuid, tipo, monto, descripcion, user_id, fecha, sincronizado_en)
            VALUES($u, $t, $tipo, $m, $d, $user, $f, $f)
            """, ("$u", m.Uuid), ("$t", m.TurnoUuid), ("$tipo", m.Tipo), ("$m", Dec(m.Monto)),
            ("$d", m.Descripcion), ("$user", m.UserId), ("$f", Iso(m.Fecha))) == 1;
    }

    /// <summary>
    /// Turno + ventas + entradas de caja sin contar cotizaciones. El total por forma de pago sale de
    /// <c>venta_pagos</c>, donde está el desglose real.
    /// </summary>
    public ResumenTurno Resumen(string turnoUuid, IReadOnlyCollection<FormaPagoCaja> formas)
    {
        using var c = Abrir();
        Turno turno;
        using (var t = Cmd(c, "SELECT uuid, user_id, usuario, abierto_en, fondo, estado FROM turnos WHERE uuid = $u", null, ("$u", turnoUuid)))
        using (var r = t.ExecuteReader())
        {
            if (!r.Read()) throw new InvalidOperationException("Turno no encontrado.");
            turno = new Turno(r.GetString(0), r.GetInt64(1), r.GetString(2), Fecha(r.GetString(3)), Dec(r.GetString(4)), r.GetString(5));
        }

        int ventas = 0;
        decimal total = 0, impuesto = 0;
        var tarjetas = new Dictionary<string, decimal>();
        // Totals come from the datos JSON of every sale in the shift, whatever its estado, so
        // unsigned sales count too.
        using (var cmd = Cmd(c, "SELECT datos FROM ventas WHERE turno_uuid = $u", null, ("$u", turnoUuid)))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                var v = JsonSerializer.Deserialize<DatosVenta>(r.GetString(0))!;
                ventas++;
                total += v.Totales.Total;
                impuesto += v.Totales.Itbis;
                foreach (var t in v.Tarjetas ?? [])
                    tarjetas[t.Nombre] = tarjetas.GetValueOrDefault(t.Nombre) + t.Monto;
            }

        // De cuánto es cada forma de pago del turno (efectivo, tarjeta, transferencia…).
        var porForma = new Dictionary<long, decimal>();
        using (var cmd = Cmd(c, """
            SELECT p.forma_pago_id, p.monto FROM venta_pagos p JOIN ventas v ON v.uuid = p.venta_uuid WHERE v.turno_uuid = $u
            """, null, ("$u", turnoUuid)))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                porForma[r.GetInt64(0)] = porForma.GetValueOrDefault(r.GetInt64(0)) + Dec(r.GetString(1));

        var mov = new Dictionary<string, decimal>();
        // An INGRESO whose description starts with "Cobro CxC " is totalled as COBRO and left out
        // of INGRESO. SQLite's LIKE ignores ASCII case here.
        using (var cmd = Cmd(c, """
            SELECT CASE WHEN tipo = 'INGRESO' AND descripcion LIKE 'Cobro CxC %' THEN 'COBRO' ELSE tipo END, monto
            FROM movimientos WHERE turno_uuid = $u
            """, null, ("$u", turnoUuid)))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                mov[r.GetString(0)] = mov.GetValueOrDefault(r.GetString(0)) + Dec(r.GetString(1));

        // Cada forma por su id, con su código y descripción; las desconocidas quedan como "??".
        var formaPorId = formas.ToDictionary(f => f.Id);
        // Unknown payment ids show as "??". '?' sorts after the digits, so they come after every
        // numbered code. Cash is the code "01".
        var porFormaPago = porForma
            .Select(p => formaPorId.TryGetValue(p.Key, out var f)
                ? (f.Codigo, f.Descripcion, p.Value)
                : (Codigo: "??", Descripcion: $"Forma {p.Key}", p.Value))
            .OrderBy(x => x.Codigo).ToList();
        var efectivoVendido = porFormaPago
            .Where(x => x.Codigo == "01").Sum(x => x.Value);

        var devueltas = DevolucionesDeTurno(c, turnoUuid);

        return new ResumenTurno(turno, ventas, total, impuesto, porFormaPago, efectivoVendido,
            mov.GetValueOrDefault("INGRESO"), mov.GetValueOrDefault("EGRESO"), mov.GetValueOrDefault("RETIRO"),
            devueltas.Cantidad, devueltas.Total, devueltas.Efectivo,
            mov.GetValueOrDefault("COBRO"),
            tarjetas.Count == 0 ? null : tarjetas.OrderBy(x => x.Key).Select(x => (x.Key, x.Value)).ToList());
    }
#endregion
#region NCF
    // -------- Números ECF/NCF --------

    /// <summary>
    /// Arma el NCF completo: de aquí sale el código que la DGII valida, y un error
    /// en el largo o el cero cuesta una venta. Los e-CF llevan la secuencia en diez
    /// dígitos; los demás, en ocho.
    /// </summary>
    internal static string ArmarNcf(string serie, string tipo, long secuencia) => serie == "E"
        ? $"E{tipo}{secuencia:D10}"
        : $"{serie}{tipo}{secuencia:D8}";
#endregion
#region VENTAS E IMPRESIÓN
    /// <summary>
    /// Registra una venta entera en una sola transacción: toma el comprobante y el
    /// consecutivo, guarda la venta con sus líneas y sus pagos, y descuenta el stock.
    /// </summary>
    public VentaLocal RegistrarVenta(string tipo, string prefijo,
        Func<NumerosAsignados, VentaLocal> armar)
    {
        using var c = Abrir();
        // The write lock is taken at BEGIN rather than at the first write. The block read and the
        // UPDATE that advances it therefore run under one lock. If armar or any later insert
        // throws, the transaction is disposed without Commit, so the number, the counter and the
        // stock all roll back together.
        using var tx = c.BeginTransaction(deferred: false);

        // Primero el bloque: el folio se toma DENTRO de la misma transacción que
        // guarda la venta, así nunca se quema uno que no se emitió.
        // Rango Y FECHA de vencimiento: un NCF vencido no se presta.
        // El mismo filtro que en RegistrarDevolucion: las dos lecturas no pueden discrepar.
        using var pedir = Cmd(c, $"""
            SELECT uuid, serie, siguiente, hasta, fecha_vencimiento, tipo FROM ncf_bloques
            WHERE {CodigoBloqueSql} = $t AND siguiente <= hasta AND (fecha_vencimiento IS NULL OR fecha_vencimiento >= date('now', 'localtime'))
            ORDER BY desde LIMIT 1
            """, tx, ("$t", tipo));
        using var r = pedir.ExecuteReader();
        if (!r.Read()) throw new SinComprobantesException(tipo);
        var (bloque, serie, secuencia, hasta, vence, tipoBloque) = (r.GetString(0), r.GetString(1),
            r.GetInt64(2), r.GetInt64(3), r.IsDBNull(4) ? null : r.GetString(4), r.GetString(5));
        r.Dispose();

        // El UPDATE lleva el mismo siguiente en el WHERE: si entre el SELECT y éste
        // otro proceso ganó, no se actualiza nada y la venta no se firma con un
        // número prestado por dos.
        if (Ejecutar(c, tx, "UPDATE ncf_bloques SET siguiente = siguiente + 1 WHERE uuid = $u AND siguiente = $s",
            ("$u", bloque), ("$s", secuencia)) != 1)
            throw new InvalidOperationException("Otro proceso tomó el mismo comprobante. Intente de nuevo.");

        // El consecutivo del ticket por prefijo — UN solo UPDATE, no un read-modify-write: con dos cajeros el SELECT+UPDATE perdía consecutivos y dos facturas llevaban el mismo.
        Ejecutar(c, tx, """
            INSERT INTO contadores(clave, valor) VALUES($k, 1) ON CONFLICT(clave) DO UPDATE SET valor = valor + 1
            """, ("$k", "factura:" + prefijo));
        long consecutivo;
        using (var cnt = Cmd(c, "SELECT valor FROM contadores WHERE clave = $k", tx, ("$k", "factura:" + prefijo)))
            consecutivo = Convert.ToInt64(cnt.ExecuteScalar(), CultureInfo.InvariantCulture);

        // The full type comes from the block row (tipoBloque), not from the requested code. ArmarNcf
        // needs the serie and type as stored.
        var encf = ArmarNcf(serie, tipoBloque, secuencia);
        // Key "factura:" + prefix. The first sale with prefix "A" is "A-000001".
        var numero = $"{prefijo}-{consecutivo:D6}";
        // armar runs inside the open transaction. If it throws, no sale is kept and the taken
        // comprobante is not spent. Whatever it returns must carry the numbers it was given,
        // because the insert below stores venta.Numero and venta.Encf from that object.
        var venta = armar(new NumerosAsignados(encf, numero, bloque, vence));
        var t = venta.Totales;

        var p = venta.Pagos;

        // This record is serialized into ventas.datos and read back by property name. Renaming a
        // property of DatosVenta, or of the types it holds, leaves it unread in existing rows.
        // Tarjetas defaults to null, so rows without it still read. An empty card list is stored
        // as null.
        var d = new DatosVenta(t, p, venta.DescuentoGlobalPct, venta.ClienteNombre, venta.ClienteRnc,
            venta.Referencias is null ? null : venta.Referencias.ToDictionary(k => k.Key, k => k.Value),
            venta.Tarjetas is { Count: > 0 } tj ? [.. tj] : null);

        Ejecutar(c, tx, """
            INSERT INTO ventas(uuid, turno_uuid, numero, encf, bloque_uuid, fecha, user_id, cliente_id, total, estado, datos, documento)
            VALUES($u, $t, $n, $e, $b, $f, $user, $cli, $tot, $est, $d, $doc)
            """,
            ("$u", venta.Uuid), ("$t", venta.TurnoUuid), ("$n", venta.Numero), ("$e", venta.Encf), ("$b", bloque),
            ("$f", Iso(venta.Fecha)), ("$user", venta.UserId), ("$cli", venta.ClienteId), ("$tot", Dec(venta.Totales.Total)),
            ("$est", venta.Estado == "FIRMADA" ? "FIRMADA" : "PENDIENTE_FIRMA"),
            ("$d", JsonSerializer.Serialize(d)),
            ("$doc", venta.Documento.ToJsonString()));

        // Cada línea se guarda numerada, y el inventario local baja con ella: si al
        // no haber internet no se descontara, al volver habría que corregir el
        // stock a mano. El stock cuenta la cantidad base, así que la cantidad
        // vendida se multiplica por el factor de la presentación.
        var n = 0;
        // n numbers the lines from 1 in the order of t.Lineas.
        foreach (var l in t.Lineas)
        {
            Ejecutar(c, tx, """
                INSERT INTO venta_lineas(venta_uuid, n, producto_id, descripcion, cantidad, precio, descuento_pct, impuesto_pct, base, descuento, impuesto, total)
                VALUES($v, $n, $p, $d, $c, $pr, $dp, $ip, $b, $de, $i, $t)
                """, ("$v", venta.Uuid), ("$n", ++n), ("$p", l.Origen.ProductoId), ("$d", l.Origen.Descripcion),
                ("$c", Dec(l.Origen.Cantidad)), ("$pr", Dec(l.Origen.Precio)), ("$dp", Dec(l.Origen.DescuentoPct)),
                ("$ip", Dec(l.Origen.ImpuestoPct)), ("$b", Dec(l.Base)), ("$de", Dec(l.DescuentoMonto)),
                ("$i", Dec(l.Impuesto)), ("$t", Dec(l.Total)));

            if (l.Origen.ProductoId is not { } pid) continue;
            // The sale subtracts in base units: 3 units of factor 6 remove 18. With no stock row,
            // the count starts at 0, so a first sale of 2 leaves -2. The read and the write are in
            // the immediate transaction, so no other till interleaves.
            decimal actual;
            using (var leer = Cmd(c, "SELECT cantidad FROM stock WHERE producto_id = $p", tx, ("$p", pid)))
                actual = leer.ExecuteScalar() is string s ? Dec(s) : 0m;
            Ejecutar(c, tx, """
                INSERT INTO stock(producto_id, cantidad) VALUES($p, $c)
                ON CONFLICT(producto_id) DO UPDATE SET cantidad = excluded.cantidad
                """, ("$p", pid), ("$c", Dec(actual - l.Origen.Cantidad * (l.Origen.Factor > 0 ? l.Origen.Factor : 1))));
        }

        // Each payment row carries the reference the sale had for that payment form, or NULL when
        // there is none.
        foreach (var (forma, monto) in p.Pagos)
            Ejecutar(c, tx, """
                INSERT INTO venta_pagos(venta_uuid, forma_pago_id, monto, referencia) VALUES($v, $f, $m, $r)
                """, ("$v", venta.Uuid), ("$f", forma), ("$m", Dec(monto)),
                // La referencia de cada forma viaja con ella, para reimprimir la venta tal cual.
                ("$r", venta.Referencias?.GetValueOrDefault(forma)));

        tx.Commit();
        return venta;
    }

    public void GuardarFirma(string ventaUuid, ResultadoFirma f)
    {
        using var c = Abrir();
        // Only a sale that is pending signature can be signed. Signing twice, or an unknown uuid,
        // throws. es_resumen is stored from a bool, and LeerVenta reads it back as == 1.
        if (Ejecutar(c, null, """
            UPDATE ventas SET estado = 'FIRMADA', xml = $x, codigo_seguridad = $c, fecha_firma = $f, url_qr = $q, es_resumen = $r
            WHERE uuid = $u AND estado = 'PENDIENTE_FIRMA'
            """, ("$x", f.Xml), ("$c", f.CodigoSeguridad), ("$f", f.FechaHoraFirma), ("$q", f.UrlQr), ("$r", f.EsResumen), ("$u", ventaUuid)) == 0)
            throw new InvalidOperationException("La venta no existe o ya estaba firmada.");
    }

    private static VentaLocal LeerVenta(SqliteDataReader r)
    {
        // DatosVenta is read with default JSON options, matching RegistrarVenta.
        var d = JsonSerializer.Deserialize<DatosVenta>(r.GetString(8))!;
        return new VentaLocal(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
            Fecha(r.GetString(4)), r.GetInt64(5), r.IsDBNull(6) ? null : r.GetInt64(6),
            d.ClienteNombre, d.ClienteRnc, d.Totales, d.Pagos, d.DescuentoGlobalPct,
            r.GetString(7), JsonNode.Parse(r.GetString(9))!.AsObject(),
            r.IsDBNull(10) ? null : r.GetString(10), r.IsDBNull(11) ? null : r.GetString(11),
            r.IsDBNull(12) ? null : r.GetString(12), r.IsDBNull(13) ? null : r.GetString(13),
            r.GetInt64(14) == 1, d.Referencias, d.Tarjetas);
    }

    private List<VentaLocal> ConsultarVentas(string where, params (string, object?)[] ps)
    {
        using var c = Abrir();
        using var cmd = Cmd(c, $"SELECT {ColumnasVenta} FROM ventas WHERE {where}", null, ps);
        using var r = cmd.ExecuteReader();
        var lista = new List<VentaLocal>();
        while (r.Read()) lista.Add(LeerVenta(r));
        return lista;
    }

    public IReadOnlyList<VentaLocal> PendientesDeFirma() =>
        ConsultarVentas("estado = 'PENDIENTE_FIRMA' ORDER BY fecha");

    public VentaLocal? Venta(string uuid) =>
        ConsultarVentas("uuid = $u", ("$u", uuid)).FirstOrDefault();

    public IReadOnlyList<VentaLocal> VentasDelTurno(string turnoUuid, int limite = 50) =>
        ConsultarVentas("turno_uuid = $t ORDER BY fecha DESC LIMIT $l", ("$t", turnoUuid), ("$l", limite));
#endregion
#region PRODUCTOS
    // -------- Productos desde la copia local --------

    private static ProductoLocal LeerProducto(SqliteDataReader r, IReadOnlyDictionary<long, decimal> tasas) => new(
        r.GetInt64(0), r.IsDBNull(1) ? null : r.GetString(1), r.GetString(2), Dec(r.GetString(3)),
        // Sin impuesto, o con uno que no está en las tasas, se cobra el 18 %.
        r.IsDBNull(4) ? 18m : tasas.GetValueOrDefault(r.GetInt64(4), 18m),
        r.GetInt64(5) == 1, r.IsDBNull(6) ? null : Dec(r.GetString(6)), r.GetInt64(7) == 1,
        r.IsDBNull(8) ? null : r.GetString(8), DecONull(r, 9), DecONull(r, 10), null);

    /// <summary>
    /// An empty string reads as null, the same as SQL NULL.
    /// </summary>
    private static decimal? DecONull(SqliteDataReader r, int i) =>
        !r.IsDBNull(i) && r.GetString(i) is { Length: > 0 } s ? Dec(s) : null;

    /// <summary>
    /// Los productos activos que cumplen el filtro, con sus presentaciones de la
    /// menor a la mayor, leídas en una sola consulta para todos.
    /// </summary>
    private List<ProductoLocal> ConsultarProductos(string where, IReadOnlyDictionary<long, decimal> tasas,
        params (string, object?)[] ps)
    {
        using var c = Abrir();
        var productos = new List<ProductoLocal>();
        // The LEFT JOIN keeps products that have no stock row; their quantity reads as null.
        using (var cmd = Cmd(c,
            $"SELECT {ColumnasProducto} FROM productos p LEFT JOIN stock s ON s.producto_id = p.id WHERE p.activo = 1 AND {where}",
            null, ps))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) productos.Add(LeerProducto(r, tasas));
        if (productos.Count == 0) return productos;

        var porProducto = new Dictionary<long, List<PresentacionLocal>>();
        // Ids are longs, so the joined IN list holds only digits, minus signs and commas. factor
        // is stored as text, and the REAL cast orders by value: as text "12" would sort before
        // "6".
        using (var cmd = Cmd(c,
            $"SELECT id, producto_id, nombre, factor, precio, codigo_barras, unidad FROM presentaciones WHERE producto_id IN ({string.Join(",", productos.Select(x => x.Id))}) ORDER BY CAST(factor AS REAL)"))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                var pid = r.GetInt64(1);
                if (!porProducto.TryGetValue(pid, out var lista)) porProducto[pid] = lista = [];
                lista.Add(new PresentacionLocal(r.GetInt64(0), r.GetString(2), Dec(r.GetString(3)), DecONull(r, 4),
                    r.IsDBNull(5) ? null : r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6)));
            }

        // A product with no presentations keeps the value LeerProducto gave it.
        return porProducto.Count == 0
            ? productos
            : productos.Select(p => porProducto.TryGetValue(p.Id, out var lista) ? p with { Presentaciones = lista } : p).ToList();
    }

    public IReadOnlyList<ProductoLocal> BuscarProductos(string texto, int limite, IReadOnlyDictionary<long, decimal> tasas)
    {
        texto = texto.Trim();
        if (texto.Length == 0) return [];
        // The backslash is escaped first, so the escapes added for % and _ are not doubled. For
        // example, "50%" becomes "%50\%%" and matches a literal percent sign. In the ORDER BY, the
        // exact-code test yields 1 or 0, so DESC puts the exact code first.
        var like = "%" + texto.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        // El código exacto primero; después por descripción.
        return ConsultarProductos("""
            (p.codigo = $exacto OR p.descripcion LIKE $like ESCAPE '\' OR p.codigo LIKE $like ESCAPE '\')
            ORDER BY (p.codigo = $exacto) DESC, p.descripcion LIMIT $lim
            """, tasas, ("$exacto", texto), ("$like", like), ("$lim", limite));
    }

    /// <summary>
    /// Un producto por su código escaneado: el código principal, el de balanza o,
    /// si no, el código de barras de una de sus presentaciones, que queda elegida.
    /// </summary>
    public ProductoLocal? ProductoPorCodigo(string codigo, IReadOnlyDictionary<long, decimal> tasas)
    {
        // LIMIT rides inside the filter text because ConsultarProductos appends it after its own
        // WHERE. Only active products are found, on this path and through Producto below.
        var p = ConsultarProductos(
            "(p.codigo = $c OR p.codigo_balanza = $c) LIMIT 1", tasas, ("$c", codigo.Trim())).FirstOrDefault();
        if (p is not null) return p;
        // El código de una presentación lleva la presentación que preselecciona.
        using var c = Abrir();
        using var cmd = Cmd(c, "SELECT producto_id, id FROM presentaciones WHERE codigo_barras = $c LIMIT 1", null, ("$c", codigo.Trim()));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var (pid, pres) = (r.GetInt64(0), r.GetInt64(1));
        // A presentation barcode whose product is inactive or gone yields null.
        return Producto(pid, tasas) is { } prod
            ? prod with { PresentacionElegida = pres }
            : null;
    }

    /// <summary>
    /// El producto del código que imprime la balanza: el código de balanza exacto
    /// primero y, si no, el mismo número sin los ceros a la izquierda.
    /// </summary>
    public ProductoLocal? ProductoPorCodigoBalanza(string codigo, IReadOnlyDictionary<long, decimal> tasas) =>
        ConsultarProductos("""
            (p.codigo_balanza = $c OR (p.codigo_balanza <> '' AND ltrim(p.codigo_balanza, '0') = $s))
            ORDER BY (p.codigo_balanza = $c) DESC LIMIT 1
            """,
            tasas, ("$c", codigo.Trim()), ("$s", codigo.Trim().TrimStart('0'))).FirstOrDefault();

    /// <summary>
    /// Un producto por su id, para re-resolver la línea en espera al reanudar (su
    /// precio o su impuesto pudieron cambiar mientras estuvo archivada).
    /// </summary>
    public ProductoLocal? Producto(long id, IReadOnlyDictionary<long, decimal> tasas) =>
        ConsultarProductos("p.id = $id", tasas, ("$id", id)).FirstOrDefault();

    #endregion
#region CLIENTES
    // -------- Clientes desde la copia local --------

    public IReadOnlyList<ClienteLocal> BuscarClientes(string texto, int limite)
    {
        texto = texto.Trim();
        var like = "%" + texto.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        using var c = Abrir();
        // Empty text becomes "%%" and lists every active client up to the limit.
        using var cmd = Cmd(c, """
            SELECT id, nombre, rnc_cedula, tipo_comprobante, razon_social, nivel_precio FROM clientes
            WHERE activo = 1 AND (nombre LIKE $like ESCAPE '\' OR rnc_cedula LIKE $like ESCAPE '\' OR razon_social LIKE $like ESCAPE '\')
              -- la copia local de un cliente creado sin conexión se oculta cuando ya llegó la del ERP
              AND NOT (id < 0 AND remoto_id IS NOT NULL AND EXISTS (SELECT 1 FROM clientes e WHERE e.id = clientes.remoto_id))
            ORDER BY nombre LIMIT $lim
            """, null, ("$like", like), ("$lim", limite));
        using var r = cmd.ExecuteReader();
        var lista = new List<ClienteLocal>();
        while (r.Read()) lista.Add(LeerCliente(r));
        return lista;
    }

    /// <summary>
    /// nivel_precio is narrowed to int.
    /// </summary>
    internal static ClienteLocal LeerCliente(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3),
        r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : (int)r.GetInt64(5));

    /// <summary>
    /// El cliente seleccionado por su id, para que reanudar una venta en espera
    /// lo haga con los DATOS DE HOY y no con una foto de tres días atrás. Cuando
    /// ya no existe en la base local —se purgó o llegó la baja— es <c>null</c> y
    /// la venta sigue: un cliente borrado no puede trabar un cobro.
    /// </summary>
    public ClienteLocal? Cliente(long id)
    {
        using var c = Abrir();
        using var cmd = Cmd(c, """
            SELECT id, nombre, rnc_cedula, tipo_comprobante, razon_social, nivel_precio FROM clientes WHERE id = $id
            """, null, ("$id", id));
        using var r = cmd.ExecuteReader();
        return r.Read() ? LeerCliente(r) : null;
    }

    #endregion
#region VENTAS EN ESPERA
    // -------- Ventas en espera --------

    public long GuardarEnEspera(string? etiqueta, long userId, string? cajero, decimal total, int lineas, string datosJson)
    {
        // Una venta enorme no se archiva: se avisa en vez de guardar algo que
        // luego no se podría recuperar.
        if (datosJson.Length > MaxDatosEspera)
            throw new ArgumentException("La venta es demasiado grande para ponerla en espera.");
        // last_insert_rowid runs in the same command and connection as the INSERT, so it returns
        // this row's id.
        using var c = Abrir();
        using var cmd = Cmd(c, """
            INSERT INTO ventas_espera(etiqueta, user_id, cajero, total, lineas, datos, creado_en)
            VALUES($e, $u, $c, $t, $l, $d, $f);
            SELECT last_insert_rowid();
            """, null, ("$e", etiqueta), ("$u", userId), ("$c", cajero), ("$t", Dec(total)), ("$l", lineas),
            ("$d", datosJson), ("$f", Iso(DateTimeOffset.Now)));
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public IReadOnlyList<VentaEnEspera> VentasEnEspera()
    {
        using var c = Abrir();
        using var cmd = Cmd(c, "SELECT id, etiqueta, user_id, cajero, total, lineas, creado_en FROM ventas_espera ORDER BY id");
        using var r = cmd.ExecuteReader();
        var lista = new List<VentaEnEspera>();
        while (r.Read())
            lista.Add(new VentaEnEspera(r.GetInt64(0), r.GetString(1), r.GetInt64(2),
                r.IsDBNull(3) ? null : r.GetString(3), Dec(r.GetString(4)), (int)r.GetInt64(5), Fecha(r.GetString(6))));
        return lista;
    }

    public string? TomarDeEspera(long id)
    {
        using var c = Abrir();
        // Immediate transaction: when two terminals take the same held sale, the second one finds
        // no row and gets null. Returning before Commit writes nothing.
        using var tx = c.BeginTransaction(deferred: false);
        string? datos;
        using (var cmd = Cmd(c, "SELECT datos FROM ventas_espera WHERE id = $i", tx, ("$i", id)))
            datos = cmd.ExecuteScalar() as string;
        if (datos is null) return null; // ya la recuperaron: en otro terminal o desde "Ventas en espera"
        Ejecutar(c, tx, "DELETE FROM ventas_espera WHERE id = $i", ("$i", id));
        tx.Commit();
        return datos;
    }

    public bool EliminarDeEspera(long id)
    {
        using var c = Abrir();
        return Ejecutar(c, null, "DELETE FROM ventas_espera WHERE id = $i", ("$i", id)) == 1;
    }

    #endregion
#region MUEBLERÍA DE UNA VENTA, REINICIO Y RESPALDO
    // -------- Mueblería de una venta --------

    /// <summary>
    /// La mueblería de UNA venta, leída por UUID de la configuración local. Solo
    /// un objeto JSON válido cuenta; lo demás es <c>null</c>.
    /// </summary>
    public JsonElement? MuebleriaDeVenta(string ventaUuid)
    {
        var json = LeerConfig("mueb_v_" + ventaUuid);
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone lets the element outlive the JsonDocument disposed at the end of the using.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    // -------- Reinicio de datos de empresa --------

    /// <summary>
    /// Vacía todos los datos de la empresa (catálogo, clientes, ventas, devoluciones,
    /// turnos, comprobantes y cotizaciones) y la configuración, salvo las claves que
    /// se piden conservar.
    /// </summary>
    public void ReiniciarDatosDeEmpresa(IReadOnlyCollection<string> clavesQueSeConservan)
    {
        using var c = Abrir();
        using var tx = c.BeginTransaction(deferred: false);
        // Every table in TablasDeEmpresa is emptied inside one immediate transaction. Lines and
        // payments come before ventas. Abrir turns foreign keys on, so keep any table that points
        // to another ahead of it when adding names.
        foreach (var tabla in TablasDeEmpresa)
            Ejecutar(c, tx, "DELETE FROM " + tabla);
        // Las llaves del aparato sobreviven al reinicio: vaciar toda la tabla dejaba
        // la base sin token_protegido y nadie podía volver a vincular.
        var conservar = clavesQueSeConservan.ToList();
        // The kept keys go as numbered parameters: two keys give "NOT IN ($k0, $k1)". With none,
        // the whole config table is emptied.
        var marcas = string.Join(", ", conservar.Select((_, i) => $"$k{i}"));
        var config = conservar.Count == 0
            ? "DELETE FROM config"
            : "DELETE FROM config WHERE clave NOT IN (" + marcas + ")";
        Ejecutar(c, tx, config,
            [.. conservar.Select((k, i) => ($"$k{i}", k))]);
        tx.Commit();

        // VACUUM runs after Commit and outside any transaction, because SQLite refuses to vacuum
        // inside one.
        Ejecutar(c, null, "VACUUM"); // que lo borrado deje de ocupar espacio
    }

    // -------- Copia de seguridad --------

    /// <summary>
    /// Graba una copia COMPLETA de la base con la fecha, la hora y el motivo en el
    /// nombre, así una copia no pisa a la anterior.
    /// </summary>
    public string Respaldar(string motivo)
    {
        var carpeta = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Ruta))!, "respaldos");
        Directory.CreateDirectory(carpeta);
        // Only ASCII letters, digits and '-' survive in the file name: "cierre turno#2" becomes
        // "cierreturno2".
        var motivoLimpio = new string(motivo.Where(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-').ToArray());
        var ruta = Path.Combine(carpeta,
            $"sytanor-{DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}-{motivoLimpio}.db");
        using var c = Abrir();
        // VACUUM INTO writes a single self-contained file, including pages still held in the WAL.
        Ejecutar(c, null, "VACUUM INTO $d", ("$d", ruta)); // una copia COMPLETA, sin el wal a medias
        return ruta;
    }
#endregion
#region COLA DE SUBIDA (TURNOS, MOVIMIENTOS, VENTAS, DEVOLUCIONES, CLIENTES)
    // -------- Lo que se sube al ERP: la cola y sus marcas --------

    /// <summary>
    /// Sube un contador al menos hasta <paramref name="minimo"/>, sin bajarlo nunca.
    /// </summary>
    public void AsegurarContadorMinimo(string clave, long minimo)
    {
        // Zero or a negative minimum does nothing. MAX never lowers the counter: at 120, a minimum
        // of 100 leaves it at 120, and 150 raises it to 150. The sale path increments before
        // reading, so the next ticket is then 151.
        if (minimo <= 0) return;
        using var c = Abrir();
        Ejecutar(c, null, """
            INSERT INTO contadores(clave, valor) VALUES($k, $v)
            ON CONFLICT(clave) DO UPDATE SET valor = MAX(valor, excluded.valor)
            """, ("$k", clave), ("$v", minimo));
    }

    public IReadOnlyList<Turno> TurnosPorSubir()
    {
        using var c = Abrir();
        using var cmd = Cmd(c, """
            SELECT uuid, user_id, usuario, abierto_en, fondo, estado FROM turnos WHERE sincronizado_en IS NULL ORDER BY abierto_en
            """);
        using var r = cmd.ExecuteReader();
        var lista = new List<Turno>();
        while (r.Read())
            lista.Add(new Turno(r.GetString(0), r.GetInt64(1), r.GetString(2), Fecha(r.GetString(3)), Dec(r.GetString(4)), r.GetString(5)));
        return lista;
    }

    public IReadOnlyList<MovimientoCaja> MovimientosPorSubir()
    {
        using var c = Abrir();
        using var cmd = Cmd(c, """
            SELECT uuid, turno_uuid, tipo, monto, descripcion, user_id, fecha FROM movimientos WHERE sincronizado_en IS NULL ORDER BY fecha LIMIT 200
            """);
        using var r = cmd.ExecuteReader();
        var lista = new List<MovimientoCaja>();
        while (r.Read())
            lista.Add(new MovimientoCaja(r.GetString(0), r.GetString(1), r.GetString(2), Dec(r.GetString(3)), r.GetString(4), r.GetInt64(5), Fecha(r.GetString(6))));
        return lista;
    }

    /// <summary>
    /// A sale to a client created offline waits until that client has an ERP id. It then goes with
    /// that id instead of the negative local one.
    /// </summary>
    public IReadOnlyList<VentaLocal> VentasPorSubir(int limite) =>
        ConsultarVentas("""
        estado = 'FIRMADA' AND sincronizado_en IS NULL
        AND (cliente_id IS NULL OR cliente_id > 0
             OR EXISTS (SELECT 1 FROM clientes c WHERE c.id = ventas.cliente_id AND c.remoto_id IS NOT NULL))
        ORDER BY fecha LIMIT $l
        """, ("$l", limite))
            .Select(v => v.ClienteId is < 0 and var neg ? v with { ClienteId = RemotoDeCliente(neg) } : v)
            .ToList();

    /// <summary>
    /// Los turnos cerrados esperando su última foto. Solo uno cuyo propio turno ya está en el
    /// ERP: un cierre antes que el turno lo rechazaría el puente, que lo conoce por UUID.
    /// <b>Solo cuando no quedan movimientos, devoluciones ni ventas</b> de él por subir: el
    /// cierre lleva totales y no debe quedarse corto.
    /// </summary>
    public IReadOnlyList<CierrePendiente> CierresPorSubir()
    {
        using var c = Abrir();
        var turnos = new List<(Turno T, string Cerrado, string? Contado, string Esperado)>();
        // A shift's close is offered only after its opening has synced and nothing of it is left
        // unsent. A return that is still pending signature is never uploaded, so it holds the
        // close back until it is signed and sent.
        using (var cmd = Cmd(c, """
            SELECT t.uuid, t.user_id, t.usuario, t.abierto_en, t.fondo, t.estado, t.cerrado_en, t.contado, t.esperado
            FROM turnos t
            WHERE t.estado = 'CERRADO' AND t.sincronizado_en IS NOT NULL AND t.cierre_sincronizado_en IS NULL
              AND NOT EXISTS (SELECT 1 FROM ventas v WHERE v.turno_uuid = t.uuid AND v.sincronizado_en IS NULL)
              AND NOT EXISTS (SELECT 1 FROM movimientos m WHERE m.turno_uuid = t.uuid AND m.sincronizado_en IS NULL)
              AND NOT EXISTS (SELECT 1 FROM devoluciones d WHERE d.turno_uuid = t.uuid AND d.sincronizado_en IS NULL)
            ORDER BY t.cerrado_en
            """))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                turnos.Add((new Turno(r.GetString(0), r.GetInt64(1), r.GetString(2), Fecha(r.GetString(3)),
                    Dec(r.GetString(4)), r.GetString(5)), r.GetString(6),
                    r.IsDBNull(7) ? null : r.GetString(7), r.GetString(8)));

        var lista = new List<CierrePendiente>();
        foreach (var (t, cerrado, contado, esperado) in turnos)
        {
            var ventas = 0;
            decimal total = 0;
            using (var cmd = Cmd(c, "SELECT total FROM ventas WHERE turno_uuid = $u", null, ("$u", t.Uuid)))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) { ventas++; total += Dec(r.GetString(0)); }
            var (dev, _, _) = DevolucionesDeTurno(c, t.Uuid);
            lista.Add(new CierrePendiente(t, Fecha(cerrado), contado is null ? null : Dec(contado), Dec(esperado),
                ventas, total, dev));
        }
        return lista;
    }
    #endregion
#region AUTORIZACIONES

    public IReadOnlyList<AutorizacionSubida> AutorizacionesPorSubir()
    {
        using var c = Abrir();
        using var cmd = Cmd(c, """
            SELECT uuid, accion, cajero_id, supervisor_id, referencia, detalle, turno_uuid, fecha
            FROM autorizaciones WHERE sincronizado_en IS NULL ORDER BY fecha LIMIT 200
            """);
        using var r = cmd.ExecuteReader();
        var lista = new List<AutorizacionSubida>();
        while (r.Read())
            lista.Add(new AutorizacionSubida(r.GetString(0), r.GetString(1),
                r.IsDBNull(2) ? null : r.GetInt64(2), r.GetInt64(3),
                r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5),
                r.IsDBNull(6) ? null : r.GetString(6), Fecha(r.GetString(7))));
        return lista;
    }

    public void RegistrarAutorizacion(AutorizacionSubida a, string supervisorNombre)
    {
        using var c = Abrir();
        // Repeating a uuid keeps the first record and changes nothing.
        Ejecutar(c, null, """
            INSERT OR IGNORE INTO autorizaciones(uuid, accion, cajero_id, supervisor_id, supervisor, referencia, detalle, turno_uuid, fecha)
            VALUES($u, $a, $c, $s, $sn, $r, $d, $t, $f)
            """, ("$u", a.Uuid), ("$a", a.Accion), ("$c", a.CajeroId), ("$s", a.SupervisorId),
            ("$sn", supervisorNombre), ("$r", a.Referencia), ("$d", a.Detalle), ("$t", a.TurnoUuid),
            ("$f", a.Fecha.ToString("O")));
    }
#endregion
#region RESULTADO DE LA SUBIDA

    public int PendientesDeSubir()
    {
        using var c = Abrir();
        // A closed shift whose close has not synced counts once here, and once more while its
        // opening is unsent.
        using var cmd = Cmd(c, """
            SELECT (SELECT COUNT(*) FROM ventas WHERE sincronizado_en IS NULL)
                 + (SELECT COUNT(*) FROM clientes WHERE id < 0 AND remoto_id IS NULL)
                 + (SELECT COUNT(*) FROM devoluciones WHERE sincronizado_en IS NULL)
                 + (SELECT COUNT(*) FROM movimientos WHERE sincronizado_en IS NULL)
                 + (SELECT COUNT(*) FROM turnos WHERE sincronizado_en IS NULL)
                 + (SELECT COUNT(*) FROM turnos WHERE estado = 'CERRADO' AND cierre_sincronizado_en IS NULL)
                 + (SELECT COUNT(*) FROM autorizaciones WHERE sincronizado_en IS NULL)
                 + (SELECT COUNT(*) FROM cotizaciones WHERE sincronizado_en IS NULL AND aprobada_en IS NOT NULL AND estado IN ('APROBADA', 'FACTURADA'))
            """);
        // The sum of counts is an int. An empty queue gives 0.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void MarcarSubido(string tipo, string uuid, string? detalle = null)
    {
        // Worked example for "cotizacion": detalle "812|Q-31" sets erp_id 812 and erp_numero
        // "Q-31". With no '|', the first substr is empty, so erp_id is kept and the whole text
        // becomes erp_numero. A null detalle keeps both. For "cliente", detalle is the ERP id as
        // text, and a null clears remoto_id. For "venta" and "devolucion", ecf_estado changes only
        // when detalle is given.
        var sql = tipo switch
        {
            "turno" => "UPDATE turnos SET sincronizado_en = $t, sync_error = NULL WHERE uuid = $u",
            "cierre" => "UPDATE turnos SET cierre_sincronizado_en = $t, sync_error = NULL WHERE uuid = $u",
            "movimiento" => "UPDATE movimientos SET sincronizado_en = $t, sync_error = NULL WHERE uuid = $u",
            "venta" => "UPDATE ventas SET sincronizado_en = $t, sync_error = NULL, ecf_estado = COALESCE($d, ecf_estado) WHERE uuid = $u",
            "devolucion" => "UPDATE devoluciones SET sincronizado_en = $t, sync_error = NULL, ecf_estado = COALESCE($d, ecf_estado) WHERE uuid = $u",
            "cliente" => "UPDATE clientes SET remoto_id = CAST($d AS INTEGER), sync_error = NULL WHERE uuid = $u",
            "autorizacion" => "UPDATE autorizaciones SET sincronizado_en = $t, sync_error = NULL WHERE uuid = $u",
            // El "id|número" que el puente confirmó: la cotización recibe su número real.
            "cotizacion" => """
                UPDATE cotizaciones SET sincronizado_en = $t, sync_error = NULL,
                    erp_id = COALESCE(CAST(NULLIF(substr($d, 1, instr($d, '|') - 1), '') AS INTEGER), erp_id),
                    erp_numero = COALESCE(NULLIF(substr($d, instr($d, '|') + 1), ''), erp_numero)
                WHERE uuid = $u
                """,
            _ => throw new ArgumentException(tipo),
        };
        using var c = Abrir();
        // $d is bound even where the SQL does not use it. Every branch matches by uuid, and an
        // unknown uuid updates nothing, without an error.
        using var cmd = Cmd(c, sql, null,
            ("$t", DateTimeOffset.Now.ToString("O")), ("$u", uuid), ("$d", detalle));
        cmd.ExecuteNonQuery();
    }

    public void ErrorDeSubida(string tipo, string uuid, string mensaje)
    {
        var tabla = tipo switch
        {
            "turno" or "cierre" => "turnos",
            "movimiento" => "movimientos",
            "venta" => "ventas",
            "devolucion" => "devoluciones",
            "cliente" => "clientes",
            "autorizacion" => "autorizaciones",
            "cotizacion" => "cotizaciones",
            _ => throw new ArgumentException(tipo),
        };
        using var c = Abrir();
        // El mensaje se acota: queda visible en pantalla y no debe ocupar una página.
        using var cmd = Cmd(c, $"UPDATE {tabla} SET sync_error = $m WHERE uuid = $u",
            null, ("$m", mensaje.Length > 500 ? mensaje[..500] : mensaje), ("$u", uuid));
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<ProductoLocal> ProductosMasVendidos(IReadOnlyList<long> delServidor, int limite, IReadOnlyDictionary<long, decimal> tasas)
    {
        // Primero lo que más se vendió en los últimos 30 días; con lo que manda el
        // servidor se rellena.
        var top = new List<long>();
        using (var c = Abrir()) {
            // Products are ranked by how many distinct sales contained them in the last 30 days,
            // ties by id. Dates are compared as ISO text.
            using var cmd = Cmd(c,
                """
                SELECT l.producto_id FROM venta_lineas l JOIN ventas v ON v.uuid = l.venta_uuid
                WHERE l.producto_id IS NOT NULL AND v.fecha >= $desde
                GROUP BY l.producto_id ORDER BY COUNT(DISTINCT l.venta_uuid) DESC, l.producto_id LIMIT $lim
                """,
                null, ("$desde", DateTimeOffset.Now.AddDays(-30).ToString("O", CultureInfo.InvariantCulture)), ("$lim", limite));
            using var r = cmd.ExecuteReader();
            while (r.Read()) top.Add(r.GetInt64(0));
        }
        foreach (var id in delServidor ?? [])
            if (top.Count < limite * 2 && !top.Contains(id)) top.Add(id);
        // With no local or server ranking, the first active products by description are shown.
        if (top.Count == 0) return ConsultarProductos("1 = 1 ORDER BY p.descripcion LIMIT $lim", tasas, ("$lim", limite));

        // Una sola consulta por los nombres y el stock, en vez de una por producto.
        var nombres = top.Select((_, i) => $"$i{i}").ToArray();
        // The parameters $i0, $i1… follow top, and the final list keeps top's order.
        var encontrados = ConsultarProductos(
            $"p.id IN ({string.Join(",", nombres)})", tasas, nombres.Zip(top, (p, id) => (p, (object?)id)).ToArray())
            .ToDictionary(p => p.Id);
        return top.Where(encontrados.ContainsKey).Select(id => encontrados[id]).Take(limite).ToList();
    }

    /// <summary>
    /// Los productos activos de una categoría, por descripción y con tope: la copia
    /// local de un comercio entero son miles de filas.
    /// </summary>
    public IReadOnlyList<ProductoLocal> ProductosPorCategoria(long categoriaId, int limite,
        IReadOnlyDictionary<long, decimal> tasas) =>
        ConsultarProductos("p.categoria_id = $c ORDER BY p.descripcion LIMIT $lim",
            tasas, ("$c", categoriaId), ("$lim", limite));

    /// <summary>
    /// Cuáles categorías tienen algo que mostrar: las que no tienen ningún producto
    /// activo no se dibujan.
    /// </summary>
    public ISet<long> CategoriasConProductos()
    {
        using var c = Abrir();
        using var cmd = Cmd(c, "SELECT DISTINCT categoria_id FROM productos WHERE activo = 1 AND categoria_id IS NOT NULL");
        using var r = cmd.ExecuteReader();
        var categorias = new HashSet<long>();
        while (r.Read()) categorias.Add(r.GetInt64(0));
        return categorias;
    }

    #endregion
#region COMPROBANTES RESTANTES
    /// <summary>
    /// Los comprobantes que quedan por tipo, sumando todos los bloques VIGENTES de
    /// cada uno. Es lo que le dice al cajero ANTES de tropezar en una factura que ya
    /// no hay folios.
    /// </summary>
    public IReadOnlyDictionary<string, long> ComprobantesRestantes()
    {
        using var c = Abrir();
        // Worked example: siguiente 150 and hasta 200 leave 51. This is the same validity filter
        // as the sale and the return, so the count matches what can actually be issued.
        using var cmd = Cmd(c, """
            SELECT CASE WHEN serie = 'E' THEN tipo ELSE serie || tipo END, SUM(hasta - siguiente + 1) FROM ncf_bloques
            WHERE siguiente <= hasta AND (fecha_vencimiento IS NULL OR fecha_vencimiento >= date('now', 'localtime'))
            GROUP BY 1
            """);
        using var r = cmd.ExecuteReader();
        var porTipo = new Dictionary<string, long>();
        while (r.Read()) porTipo[r.GetString(0)] = r.GetInt64(1);
        return porTipo;
    }
    #endregion

#region SELLO DE SERVICIO
    /// <summary>
    /// Cuáles de estos productos llevan el sello de servicio. Solo un producto ya
    /// guardado aquí puede estarlo.
    /// </summary>
    public ISet<long> ProductosServicio(IEnumerable<long> ids)
    {
        // Duplicates are removed, and an empty input returns without a query. Ids are longs, so
        // the IN list holds only digits.
        var unicos = ids.Distinct().ToList();
        var marcados = new HashSet<long>();
        if (unicos.Count == 0) return marcados;
        using var c = Abrir();
        using var cmd = Cmd(c,
            $"SELECT id FROM productos WHERE servicio = 1 AND id IN ({string.Join(",", unicos)})");
        using var r = cmd.ExecuteReader();
        while (r.Read()) marcados.Add(r.GetInt64(0));
        return marcados;
    }
    #endregion
}
