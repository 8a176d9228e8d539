using Microsoft.Data.Sqlite;

namespace SytaNor.Datos;

/// <summary>
/// Holds the ordered schema steps and the routine that applies them. A step's position in the array
/// is its schema number minus one, so the entry at index 0 takes a database from version 0 to 1. A
/// database already stamped past an index never runs that entry again. An entry changed after
/// databases have passed it would therefore reach only new databases, and old and new files would
/// end up with different schemas.
/// </summary>
internal static class Migraciones
{
    // Cada versión es SQL puro: crear o ajustar tablas, sin datos del usuario.
    // La versión del esquema se lleva en `PRAGMA user_version`; aplicar sólo lo
    // que falta deja que cualquier base antigua se ponga al día sola.
    private static readonly string[] Versiones =
    [
        """
        CREATE TABLE config (
            clave TEXT PRIMARY KEY,
            valor TEXT NOT NULL
        );

        CREATE TABLE cursores (
            recurso        TEXT PRIMARY KEY,
            cursor         TEXT NOT NULL,
            actualizado_en TEXT NOT NULL
        );

        CREATE TABLE productos (
            id               INTEGER PRIMARY KEY,
            codigo           TEXT,
            codigo_balanza   TEXT,
            descripcion      TEXT NOT NULL,
            precio           TEXT NOT NULL,
            impuesto_id      INTEGER,
            unidad_medida_id INTEGER,
            categoria_id     INTEGER,
            imagen_url       TEXT,
            activo           INTEGER NOT NULL DEFAULT 1,
            controla_stock   INTEGER NOT NULL DEFAULT 0,
            es_pesado        INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX productos_codigo ON productos(codigo);
        CREATE INDEX productos_balanza ON productos(codigo_balanza);
        CREATE INDEX productos_descripcion ON productos(descripcion COLLATE NOCASE);

        CREATE TABLE clientes (
            id               INTEGER PRIMARY KEY,
            nombre           TEXT NOT NULL,
            rnc_cedula       TEXT,
            telefono         TEXT,
            email            TEXT,
            direccion        TEXT,
            tipo_comprobante TEXT,
            limite_credito   TEXT NOT NULL DEFAULT '0',
            activo           INTEGER NOT NULL DEFAULT 1
        );
        CREATE INDEX clientes_rnc ON clientes(rnc_cedula);
        CREATE INDEX clientes_nombre ON clientes(nombre COLLATE NOCASE);

        CREATE TABLE stock (
            producto_id INTEGER PRIMARY KEY,
            cantidad    TEXT NOT NULL
        );

        CREATE TABLE certificado (
            id           INTEGER PRIMARY KEY CHECK (id = 1),
            sellado      TEXT NOT NULL,   -- paquete cifrado para la llave de esta caja: solo ella lo abre
            aad          TEXT NOT NULL,
            emisor       TEXT NOT NULL,
            serial       TEXT,
            vence        TEXT,
            huella_llave TEXT NOT NULL,
            recibido_en  TEXT NOT NULL
        );

        CREATE TABLE ncf_bloques (
            uuid              TEXT PRIMARY KEY,
            tipo              TEXT NOT NULL,
            serie             TEXT NOT NULL,
            desde             INTEGER NOT NULL,
            hasta             INTEGER NOT NULL,
            siguiente         INTEGER NOT NULL,
            fecha_vencimiento TEXT,
            recibido_en       TEXT NOT NULL,
            CHECK (siguiente BETWEEN desde AND hasta + 1)
        );
        CREATE INDEX ncf_bloques_tipo ON ncf_bloques(tipo, desde);
        """,
        """
        CREATE TABLE contadores (
            clave TEXT PRIMARY KEY,
            valor INTEGER NOT NULL
        );

        CREATE TABLE turnos (
            uuid       TEXT PRIMARY KEY,
            user_id    INTEGER NOT NULL,
            usuario    TEXT NOT NULL,
            abierto_en TEXT NOT NULL,
            fondo      TEXT NOT NULL,
            estado     TEXT NOT NULL CHECK (estado IN ('ABIERTO', 'CERRADO')),
            cerrado_en TEXT,
            contado    TEXT,
            esperado   TEXT,
            sincronizado_en TEXT
        );
        -- Una caja, un turno abierto a la vez.
        CREATE UNIQUE INDEX turnos_un_abierto ON turnos(estado) WHERE estado = 'ABIERTO';

        CREATE TABLE ventas (
            uuid             TEXT PRIMARY KEY,
            turno_uuid       TEXT NOT NULL REFERENCES turnos(uuid),
            numero           TEXT NOT NULL UNIQUE,
            encf             TEXT NOT NULL UNIQUE,
            bloque_uuid      TEXT NOT NULL,
            fecha            TEXT NOT NULL,
            user_id          INTEGER NOT NULL,
            cliente_id       INTEGER,
            total            TEXT NOT NULL,
            estado           TEXT NOT NULL CHECK (estado IN ('PENDIENTE_FIRMA', 'FIRMADA')),
            datos            TEXT NOT NULL,   -- totales, líneas y pagos (JSON)
            documento        TEXT NOT NULL,   -- JSON del e-CF antes de firmar
            xml              TEXT,            -- e-CF firmado (lo que se imprimió)
            codigo_seguridad TEXT,
            fecha_firma      TEXT,
            url_qr           TEXT,
            es_resumen       INTEGER NOT NULL DEFAULT 0,
            sincronizado_en  TEXT,
            ecf_estado       TEXT
        );
        CREATE INDEX ventas_turno ON ventas(turno_uuid, fecha);
        CREATE INDEX ventas_pendientes ON ventas(sincronizado_en) WHERE sincronizado_en IS NULL;

        CREATE TABLE venta_lineas (
            venta_uuid    TEXT NOT NULL REFERENCES ventas(uuid),
            n             INTEGER NOT NULL,
            producto_id   INTEGER,
            descripcion   TEXT NOT NULL,
            cantidad      TEXT NOT NULL,
            precio        TEXT NOT NULL,
            descuento_pct TEXT NOT NULL,
            impuesto_pct  TEXT NOT NULL,
            base          TEXT NOT NULL,
            descuento     TEXT NOT NULL,
            impuesto      TEXT NOT NULL,
            total         TEXT NOT NULL,
            PRIMARY KEY (venta_uuid, n)
        );

        CREATE TABLE venta_pagos (
            venta_uuid    TEXT NOT NULL REFERENCES ventas(uuid),
            forma_pago_id INTEGER NOT NULL,
            monto         TEXT NOT NULL,
            referencia    TEXT,
            PRIMARY KEY (venta_uuid, forma_pago_id)
        );

        CREATE TABLE movimientos (
            uuid        TEXT PRIMARY KEY,
            turno_uuid  TEXT NOT NULL REFERENCES turnos(uuid),
            tipo        TEXT NOT NULL CHECK (tipo IN ('INGRESO', 'EGRESO', 'RETIRO')),
            monto       TEXT NOT NULL,
            descripcion TEXT NOT NULL,
            user_id     INTEGER NOT NULL,
            fecha       TEXT NOT NULL,
            sincronizado_en TEXT
        );
        """,
        // Marca del cierre de turno ya sincronizado y el último error de
        // sincronizado de turnos, ventas y movimientos.
        """
        ALTER TABLE turnos ADD COLUMN cierre_sincronizado_en TEXT;
        ALTER TABLE turnos ADD COLUMN sync_error TEXT;
        ALTER TABLE ventas ADD COLUMN sync_error TEXT;
        ALTER TABLE movimientos ADD COLUMN sync_error TEXT;
        CREATE INDEX movimientos_pendientes ON movimientos(sincronizado_en) WHERE sincronizado_en IS NULL;
        """,
        // Devoluciones sobre una factura, con su propio e-CF y la forma de
        // reembolso.
        """
        CREATE TABLE devoluciones (
            uuid             TEXT PRIMARY KEY,
            turno_uuid       TEXT NOT NULL REFERENCES turnos(uuid),
            numero           TEXT NOT NULL UNIQUE,
            encf             TEXT NOT NULL UNIQUE,
            bloque_uuid      TEXT NOT NULL,
            fecha            TEXT NOT NULL,
            user_id          INTEGER NOT NULL,
            factura_encf     TEXT NOT NULL,
            reembolso        TEXT NOT NULL CHECK (reembolso IN ('EFECTIVO', 'TARJETA', 'CREDITO')),
            total            TEXT NOT NULL,
            estado           TEXT NOT NULL CHECK (estado IN ('PENDIENTE_FIRMA', 'FIRMADA')),
            datos            TEXT NOT NULL,   -- factura de origen, motivo, referencia y líneas (JSON)
            documento        TEXT NOT NULL,
            xml              TEXT,
            codigo_seguridad TEXT,
            fecha_firma      TEXT,
            url_qr           TEXT,
            sincronizado_en  TEXT,
            ecf_estado       TEXT,
            sync_error       TEXT
        );
        CREATE INDEX devoluciones_turno ON devoluciones(turno_uuid, fecha);
        CREATE INDEX devoluciones_factura ON devoluciones(factura_encf);
        """,
        // Ventas que quedan en espera para retomarlas después.
        """
        CREATE TABLE ventas_espera (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            etiqueta   TEXT NOT NULL,
            user_id    INTEGER NOT NULL,
            cajero     TEXT,
            total      TEXT NOT NULL,
            lineas     INTEGER NOT NULL,
            datos      TEXT NOT NULL,
            creado_en  TEXT NOT NULL
        );
        """,
        // Clientes creados en caja: llevan el UUID con el que se ofrecen al
        // sincronizado, el id que les da el ERP y el error si la subida falla.
        """
        ALTER TABLE clientes ADD COLUMN uuid TEXT;
        ALTER TABLE clientes ADD COLUMN remoto_id INTEGER;
        ALTER TABLE clientes ADD COLUMN creado_por INTEGER;
        ALTER TABLE clientes ADD COLUMN creado_en TEXT;
        ALTER TABLE clientes ADD COLUMN sync_error TEXT;
        CREATE UNIQUE INDEX clientes_uuid ON clientes(uuid) WHERE uuid IS NOT NULL;
        """,
        "ALTER TABLE clientes ADD COLUMN razon_social TEXT;",
        // Historial de autorizaciones —con el supervisor que las dio— que sube
        // al ERP.
        """
        CREATE TABLE autorizaciones (
            uuid            TEXT PRIMARY KEY,
            accion          TEXT NOT NULL,
            cajero_id       INTEGER,
            supervisor_id   INTEGER NOT NULL,
            supervisor      TEXT,
            referencia      TEXT,
            detalle         TEXT,
            turno_uuid      TEXT,
            fecha           TEXT NOT NULL,
            sincronizado_en TEXT,
            sync_error      TEXT
        );
        CREATE INDEX autorizaciones_pendientes ON autorizaciones(sincronizado_en);
        """,
        // Cotizaciones del cajero: se guardan en el equipo, se suben al ERP y,
        // una vez aprobadas, pueden pasar a factura.
        """
        CREATE TABLE cotizaciones (
            uuid            TEXT PRIMARY KEY,
            numero          TEXT NOT NULL,
            origen          TEXT NOT NULL DEFAULT 'SYTANOR',
            erp_id          INTEGER,
            erp_numero      TEXT,
            cliente_id      INTEGER,
            cliente_nombre  TEXT,
            fecha           TEXT NOT NULL,
            valido_hasta    TEXT NOT NULL,
            nota            TEXT,
            estado          TEXT NOT NULL,
            user_id         INTEGER NOT NULL,
            usuario         TEXT,
            subtotal        TEXT NOT NULL,
            descuento       TEXT NOT NULL,
            itbis           TEXT NOT NULL,
            total           TEXT NOT NULL,
            pantalla        TEXT,
            lineas_subida   TEXT,
            aprobada_en     TEXT,
            factura_uuid    TEXT,
            actualizado_en  TEXT NOT NULL,
            sincronizado_en TEXT,
            sync_error      TEXT
        );
        CREATE INDEX cotizaciones_estado ON cotizaciones(estado, fecha);
        CREATE INDEX cotizaciones_pendientes ON cotizaciones(sincronizado_en);
        """,
        // Precios 2 y 3 del producto, y el nivel de precio del cliente. Los
        // cursores de productos y clientes se reinician para que el
        // sincronizado traiga esos datos de cada uno.
        """
        ALTER TABLE productos ADD COLUMN precio_2 TEXT;
        ALTER TABLE productos ADD COLUMN precio_3 TEXT;
        ALTER TABLE clientes ADD COLUMN nivel_precio INTEGER;
        DELETE FROM cursores WHERE recurso IN ('productos', 'clientes');
        """,
        // El cursor de productos se reinicia para que el sincronizado vuelva a
        // descargar el catálogo.
        """
        DELETE FROM cursores WHERE recurso = 'productos';
        """,
        // Presentaciones del catálogo: la unidad menor, caja, cartón…, cada una
        // con su factor, su precio y su código. El cursor de productos se
        // reinicia para que el sincronizado descargue las presentaciones.
        """
        CREATE TABLE IF NOT EXISTS presentaciones (
            id            INTEGER PRIMARY KEY,
            producto_id   INTEGER NOT NULL,
            nombre        TEXT NOT NULL,
            factor        TEXT NOT NULL,
            precio        TEXT,
            codigo_barras TEXT,
            unidad        TEXT
        );
        CREATE INDEX IF NOT EXISTS presentaciones_producto ON presentaciones(producto_id);
        CREATE INDEX IF NOT EXISTS presentaciones_codigo ON presentaciones(codigo_barras);
        DELETE FROM cursores WHERE recurso = 'productos';
        """,
        // Productos o servicios. El cursor de productos se reinicia para traer
        // la marca de cada uno.
        """
        ALTER TABLE productos ADD COLUMN servicio INTEGER NOT NULL DEFAULT 0;
        DELETE FROM cursores WHERE recurso = 'productos';
        """
    ];

    /// <summary>
    /// Upgrades the database behind conexion to the newest schema. The connection must already be
    /// open, because the commands run on it directly and Microsoft.Data.Sqlite will not execute on
    /// a closed connection. With the 13 entries above, a fresh database at user_version 0 runs all
    /// of them and ends at 13. One at 13 runs none, and one at 14 throws before anything changes.
    /// </summary>
    public static void Aplicar(SqliteConnection conexion)
    {
        // The using makes this method dispose the connection it was handed when Aplicar returns or
        // throws, on the error paths as well as on success.
        using var c = conexion;
        // This command only reads the current version. Each step gets its own command below so it
        // can be bound to that step's transaction.
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA user_version";
        // SQLite returns user_version as an integer read from the file header, and it is 0 in a
        // database that was never stamped, which is why a new file starts at the first step. This
        // code only ever writes values from 1 up to the array length, so the conversion to int has
        // room to spare.
        var versionActual = System.Convert.ToInt32(cmd.ExecuteScalar());
        // A version equal to the length means the database is up to date: it falls through to a
        // loop that runs zero times. Only a number larger than any entry here could produce stops
        // at this check.
        if (versionActual > Versiones.Length)
        {
            // Throwing before the loop leaves the newer database untouched, rather than running a
            // step against a schema this code does not describe.
            throw new System.InvalidOperationException(
                $"La base local es de una versión más nueva de K-POS (esquema {versionActual}). Actualice la aplicación.");
        }

        // The loop starts at the index equal to the stored version. For example, a database at 10
        // runs indexes 10, 11 and 12 (the product cursor reset, the presentaciones table and the
        // servicio column), stamping 11, 12 and 13 in turn.
        for (var v = versionActual; v < Versiones.Length; v++)
        {
            // There is one transaction per step, not one for the whole loop. If index 11 fails,
            // the work of index 10 and user_version 11 stay committed, and the next call retries
            // from index 11 instead of redoing everything.
            using var tx = c.BeginTransaction();
            // A fresh command each pass carries that pass's step text and transaction, and it is
            // disposed at the end of the pass, before the next step begins.
            using var aplicar = c.CreateCommand();
            // Microsoft.Data.Sqlite refuses to execute a command on a connection that has an
            // active transaction unless the command is bound to that transaction. This assignment
            // is therefore needed for ExecuteNonQuery to run at all.
            aplicar.Transaction = tx;
            // El PRAGMA queda dentro de la transacción: la versión se sella
            // sólo si el SQL completo se aplicó.
            aplicar.CommandText = $"{Versiones[v]}\nPRAGMA user_version = {v + 1};";
            aplicar.ExecuteNonQuery();
            // After Commit the step is permanent. A later failing step cannot undo it, and no
            // later call runs it again, because the stored version has moved past its index.
            tx.Commit();
        }
    }
}
