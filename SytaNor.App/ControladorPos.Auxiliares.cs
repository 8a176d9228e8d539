using System.Text.Json;
using System.Text.Json.Nodes;
using SytaNor.Core;
using SytaNor.Core.Api;
using SytaNor.Core.Sincronizacion;
using SytaNor.Core.Ventas;

namespace SytaNor.App;

/// <summary>Lógica del POS.</summary>
internal sealed partial class ControladorPos
{
    /// <summary>Precio de cada línea: el del catálogo (con su lista) salvo que el
    /// POS lo editara. Si algún precio cambió, pide PIN de supervisor.</summary>
    private List<PrecioCambiado> PreciosCambiados(SolicitudPantalla s, JsonElement d)
    {
        List<PrecioCambiado> cambios = [];
        List<(ProductoLocal Producto, decimal Precio, long? PresentacionId)> nuevos = [];
        foreach (LineaPantalla l in s.Lineas.Where(l => l.ProductoId.HasValue))
        {
            ProductoLocal p = App.Ventas.Producto(l.ProductoId!.Value)
                ?? throw new ArgumentException($"Producto {l.ProductoId} no existe en esta caja.");
            // Venta por dinero (balanza): el $ manda y el precio cambia su cantidad
            // a cada rato (carne, pollo…); no es un "cambio de precio" que pida PIN.
            if (LineaBalanzaValida(l) is not null || l.Monto is > 0) continue;
            // The edited price is rounded the same way as the list price, so 10.005 becomes 10.01
            // before the equality checks below.
            decimal pedido = Math.Round(l.Precio!.Value, 2, MidpointRounding.AwayFromZero);
            // Precio de la lista: no pide PIN.
            decimal esperado = CalculoVenta.R2(App.Ventas.PrecioPara(p, s.ClienteId, l.PresentacionId));
            // Without a presentation, the catalogue base price passes even when the client's list
            // would give a different price.
            if (l.PresentacionId is null && pedido == p.Precio) continue;
            if (pedido == esperado) continue;
            if (_preciosCotizacion.Contains((p.Id, pedido))) continue;   // cotizado: no pide PIN
            if (_preciosMuebleria.Contains((p.Id, pedido))) continue;    // mueblería: no pide PIN
            // A price authorized earlier in this session reuses the stored values from that
            // authorization, so the supervisor is not asked again.
            if (_precios.TryGetValue((p.Id, pedido), out var prev))
                cambios.Add(new PrecioCambiado(p, pedido, prev.PrecioOriginal, prev.SupervisorId, prev.Nombre));
            else
                nuevos.Add((p, pedido, l.PresentacionId));
        }

        // All new prices go into one supervisor prompt, and its message lists them; a single id
        // and name then cover every one.
        if (nuevos.Count > 0)
        {
            string lista = string.Join(", ", nuevos.Select(n => $"{n.Producto.Descripcion} → {n.Precio:0.00}"));
            (long id, string nombre) = Autorizacion(AccionPrecio, d,
                $"Precio cambiado sin autorización ({lista}). Requiere un supervisor.");
            cambios.AddRange(nuevos.Select(n => new PrecioCambiado(n.Producto, n.Precio,
                n.PresentacionId is null ? n.Producto.Precio
                    : CalculoVenta.R2(App.Ventas.PrecioPara(n.Producto, s.ClienteId, n.PresentacionId)),
                id, nombre)));
        }
        return cambios;
    }

    private void RegistrarAutorizacion(string accion, Cajero c, long supervisorId,
        string supervisor, string referencia, string detalle)
    {
        // The shift uuid is null when no shift is open.
        App.Base.RegistrarAutorizacion(new AutorizacionSubida(
            Guid.NewGuid().ToString(), accion,
            c.Id, supervisorId, referencia, detalle,
            App.Ventas.TurnoAbierto()?.Uuid, DateTimeOffset.Now), supervisor);
        Registro.Info("Supervisor", $"{accion} autorizado por {supervisor} (cajero {c.Nombre}) {referencia} {detalle}");
    }

    /// <summary>Mayor descuento efectivo de la venta (el de cada línea combinado
    /// con el global), en %, a dos decimales.</summary>
    private static decimal DescuentoMaximo(SolicitudPantalla s)
    {
        // Clamping keeps every factor between 0 and 1, so the combined result stays within 0–100.
        decimal g = Math.Clamp(s.DescuentoGlobalPct, 0m, 100m) / 100m;

        // With no lines the sequence falls back to a single zero, so Max does not throw on an
        // empty sequence and the global discount alone is returned.
        IEnumerable<decimal> e = s.Lineas.Count != 0
            ? s.Lineas.Select(l => Math.Clamp(l.DescuentoPct, 0m, 100m) / 100m)
            : new[] { 0m };
        // Each line's factor is combined with the global one, so a 10% line under a 20% global
        // gives 1 − 0.9 × 0.8 = 0.28, returned as 28.00.
        return Math.Round(e.Max(l => 1m - (1m - l) * (1m - g)) * 100m, 2);
    }

    /// <summary>
    /// Any value other than "0", including a missing key, leaves the drawer enabled.
    /// </summary>
    private bool GavetaActiva() => App.Base.LeerConfig("gaveta_activa") != "0";
    /// <summary>
    /// The drawer uses pin 1 only when the setting is exactly "1"; otherwise pin 0.
    /// </summary>
    private int PinGaveta() => App.Base.LeerConfig("gaveta_pin") == "1" ? 1 : 0;

    private async Task AbrirGavetaEnSilencioAsync()
    {
        // Drawer failures are logged and never reach the sale.
        try
        {
            string? imp = App.Base.LeerConfig("impresora_ticket");
            // With no ticket printer configured, the drawer is not opened.
            if (!string.IsNullOrWhiteSpace(imp))
                await SytaNor.Impresion.Gaveta.AbrirAsync(imp, PinGaveta());
        }
        catch (Exception ex) { Registro.Info("Gaveta", "No se pudo abrir: " + ex.Message); }
    }

    /// <summary>Líneas de la venta: las vendidas por dinero toman la cantidad y el
    /// precio del cálculo; las de balanza llevan el detalle de la pesada.</summary>
    private List<LineaSolicitud> Lineas(SolicitudPantalla s) => s.Lineas.Select(l =>
    {
        // Lines sold by amount take precedence over weighed lines; they carry no discount,
        // description, tax or presentation.
        if (LineaPorDinero(l) is var m and not null)
            return new LineaSolicitud(
                l.ProductoId, m.Value.Linea.Cantidad, 0m,
                null,
                m.Value.Linea.Precio, null, m.Value.Detalle);

        // Por peso (caja): el detalle de la pesada va en la línea.
        LineaBalanza? porPeso = LineaBalanzaValida(l);
        return new LineaSolicitud(l.ProductoId, l.Cantidad, l.DescuentoPct, l.Descripcion,
            l.Precio, l.ImpuestoPct, porPeso?.Detalle, l.PresentacionId, l.Nivel);
    }).ToList();

    /// <summary>Si la línea es una venta por dinero ("pollo por $50"), la cantidad
    /// sale del $ entre el precio del producto; null si no aplica.</summary>
    private (Core.Ventas.LineaBalanza Linea, string Detalle)? LineaPorDinero(LineaPantalla l)
    {
        // A null or non-positive amount, or a line without a product, means the line is not sold
        // by amount.
        if (l.Monto is not > 0 || l.ProductoId is not { } id) return null;
        ProductoLocal p = App.Ventas.Producto(id) ?? throw new ArgumentException($"Producto {id} no existe en esta caja.");
        Core.Ventas.LineaBalanza calc = VentaPorDinero.Calcular(p, l.Monto.Value, "lb");
        return (calc, VentaPorDinero.Detalle(calc, l.Monto.Value, "lb"));
    }

    /// <summary>Formato del ticket de balanza (etiqueta_balanza).</summary>
    private ConfigBalanza FormatoBalanza() =>
        ConfigBalanza.Leer(App.Base.LeerConfig("etiqueta_balanza"));

    /// <summary>Línea pesada en balanza: se recalcula con el formato de etiqueta y
    /// vale solo si la cantidad y el precio cuadran con los de la pantalla.
    /// null si no aplica.</summary>
    private LineaBalanza? LineaBalanzaValida(LineaPantalla l)
    {
        if (l.Peso is not > 0 || l.ProductoId is not { } id || l.Precio is not { } precio) return null;
        ProductoLocal? p = App.Ventas.Producto(id);
        if (p is null) return null;
        ConfigBalanza cfg = FormatoBalanza();
        // When the label value is a price, the scale total is read, and a missing total becomes 0
        // and is rejected below; otherwise the weight is used.
        var lectura = new LecturaBalanza("", cfg.ValorEsPrecio ? l.TotalBalanza ?? 0m : l.Peso.Value);
        if (lectura.Valor <= 0) return null;
        LineaBalanza calc = EtiquetaBalanza.Calcular(p.Precio, p.ImpuestoPct, lectura, cfg);
        // Any mismatch with the screen means the line is not treated as weighed, so its price goes
        // through the PIN check like any other line.
        if (calc.Cantidad != l.Cantidad || calc.Precio != precio) return null;
        return calc;
    }

    private static string[] AccionesMuebleria => new[]
    {
        "mCuenta", "mExistencias", "mVender", "mSeparar", "mAbonar", "mCancelarSeparado",
        "mEntregaSeparado", "mCobrarCuota", "mGuardarCredito", "mImprimirEstado",
        "mImprimirPlan", "mEntregas", "mEstadoEntrega", "mImprimirConduce", "mTraslados",
        "mEnviarTraslado", "mRecibirTraslado", "mImprimirTraslado", "cajas", "cambiarCaja",
    };

    private ConfigMueb? ConfigMuebleria()
    {
        try
        {
            JsonElement? cfg = TryConfig()?.Muebleria;
            // A missing or non-object section, or malformed JSON, yields null, which keeps
            // furniture mode off instead of raising an error.
            return cfg is { ValueKind: JsonValueKind.Object } c
                ? JsonSerializer.Deserialize<ConfigMueb>(c, BrariVikJson.Opciones)
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Both the local flag and the synced K-ERP configuration are required.
    /// </summary>
    private bool ModoMuebleria() =>
        App.Base.LeerConfig(ControladorPos.ClaveModoMuebleria) == "1" && ConfigMuebleria() is not null;

    private ConfigMueb Mueb() => ConfigMuebleria()
        ?? throw new InvalidOperationException("La función Mueblería no está activa en K-ERP (o la caja aún no ha sincronizado).");

    /// <summary>El cliente debe estar ya en K-ERP para ligar la venta de mueblería;
    /// si se creó sin red (offline) aún tiene id local.</summary>
    private long ClienteErp(long id) => App.Base.IdEnErp(id)
        ?? throw new InvalidOperationException(
            "Ese cliente se creó sin conexión y todavía no ha subido a K-ERP. Sincronice e intente de nuevo.");

    // ===== Lectura de campos ======================================================

    private static string CampoTexto(JsonElement d, string n) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()!.Trim() : "";

    private static decimal CampoDecimal(JsonElement d, string n) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDecimal() : 0m;

    /// <summary>
    /// A number that does not fit an Int64, such as one with a fraction, throws instead of
    /// returning null.
    /// </summary>
    private static long? CampoEntero(JsonElement d, string n) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt64() : null;

    private static bool CampoBool(JsonElement d, string n) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A missing property returns default (Undefined), so chained CampoTextoONulo and CampoNumero calls yield null and 0.
    /// </summary>
    private static JsonElement CampoObjeto(JsonElement d, string n) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(n, out var v) ? v : default;

    /// <summary>uuid del dispositivo, generado por la caja: identifica el registro
    /// para que reintentar no lo duplique ni reuse números.</summary>
    private static string Uuid(JsonElement d, string n)
    {
        if (!Guid.TryParse(CampoTexto(d, n), out var g))
            throw new ArgumentException("Datos inválidos (falta el identificador).");
        // The uuid is returned in the standard lowercase hyphenated form, whatever form it arrived
        // in.
        return g.ToString();
    }

    private static string? CampoTextoONulo(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static decimal CampoNumero(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDecimal() : 0m;

    private async Task<JsonElement> ApiMuebleriaAsync(HttpMethod metodo, string ruta, object? cuerpo = null) =>
        await ApiRequerida().MuebleriaAsync(metodo, ruta, cuerpo);

    /// <summary>Forma de pago para un abono: debe ser de la caja y no una
    /// "sin movimiento" (vale, gasolina, cuenta por cobrar).</summary>
    private FormaPagoCaja FormaAbono(long? id)
    {
        FormaPagoCaja f = App.Ventas.FormasPago().FirstOrDefault(x => x.Id == id)
            ?? throw new ArgumentException("Elija la forma de pago.");
        // These payment codes are rejected for payments toward a layaway.
        if (f.Codigo is "04" or "06" or "07")
            throw new ArgumentException("No se puede abonar con " + f.Descripcion + ".");
        return f;
    }

    /// <summary>Impresión matricial: manda el formato forzado por la acción; si no
    /// lo hay, el configurado en la caja cuando está en modo mueblería.</summary>
    private bool Matricial() => _formatoForzado is { } forzado
        ? forzado == "matricial"
        : ModoMuebleria() && App.Base.LeerConfig(ClaveImpresoMuebleria) == "matricial";

    private async Task<T> ConFormato<T>(string formato, Func<Task<T>> accion)
    {
        string? antes = _formatoForzado;
        // An unknown format keeps whatever format is already forced; the finally block restores
        // the previous value even when the action throws.
        _formatoForzado = formato is "ticket" or "matricial" ? formato : antes;
        try { return await accion(); }
        finally { _formatoForzado = antes; }
    }

    /// <summary>Imprime el reporte con el formato de la caja; un fallo de impresión
    /// no tumba el cobro ya registrado, solo se avisa.</summary>
    private async Task<object?> ImprimirMuebleriaAsync(params SytaNor.Impresion.ReporteGeneral[] copias)
    {
        // The format is read once, so every copy prints in the same format.
        bool matricial = Matricial();
        try
        {
            foreach (SytaNor.Impresion.ReporteGeneral c in copias)
                await App.Impresion.ImprimirReporteAsync(c, matricial);
            return new { ok = true };
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.ComponentModel.Win32Exception
            or System.Drawing.Printing.InvalidPrinterException
            or IOException)
        {
            Registro.Error("Impresión", ex);
            return new { ok = false, mensaje = ex.Message };
        }
    }

    /// <summary>Ancho del ticket de mueblería: 64 (matricial) o 32 (térmico).</summary>
    private int AnchoMuebleria() => Matricial() ? 64 : 32;

    /// <summary>El efectivo de la mueblería (abonos, cuotas) entra al turno abierto
    /// como movimiento ya subido; el uuid es el del movimiento que dio K-ERP, para
    /// no contarse dos veces.</summary>
    private void EfectivoYaSubido(string? uuid, string tipo, decimal monto, string descripcion, long userId)
    {
        SytaNor.Core.Ventas.Turno? turno = App.Ventas.TurnoAbierto();
        // Without an open shift, with a non-positive amount or without the K-ERP uuid, nothing is
        // booked into the shift.
        if (turno is null || monto <= 0 || string.IsNullOrEmpty(uuid)) return;
        // Descriptions longer than 250 characters are cut to 250.
        if (descripcion.Length > 250) descripcion = descripcion[..250];
        App.Base.RegistrarMovimientoYaSubido(new SytaNor.Core.Ventas.MovimientoCaja(
            uuid, turno.Uuid, tipo, monto, descripcion, userId, DateTimeOffset.Now));
    }

    private void GuardarCuenta(JsonElement r)
    {
        if (r.TryGetProperty("separados", out var sep) && sep.ValueKind == JsonValueKind.Array)
            foreach (JsonElement e in sep.EnumerateArray())
            {
                string? u = CampoTextoONulo(e, "uuid");
                // Entries are keyed by uuid, so a later load replaces an earlier one; Clone lets
                // the element outlive its JsonDocument.
                if (u is not null) _separadosCargados[u] = e.Clone();
            }
        if (r.TryGetProperty("planes", out var pl) && pl.ValueKind == JsonValueKind.Array)
            foreach (JsonElement e in pl.EnumerateArray())
            {
                string? u = CampoTextoONulo(e, "uuid");
                if (u is not null) _planesCargados[u] = e.Clone();
            }
    }

    /// <summary>Vendedor opcional del POS: si se manda, debe ser de esta caja.</summary>
    private long? Vendedor(long? id)
    {
        // Zero is treated the same as no salesperson.
        if (id is null or 0) return null;
        if (!App.Ventas.Config().Usuarios.Any(u => u.Id == id))
            throw new ArgumentException("Ese vendedor no está en esta caja.");
        return id;
    }

    /// <summary>Entrega a cotizar/agendar: dirección y día obligatorios.</summary>
    private JsonObject EntregaValida(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) throw new ArgumentException("Faltan los datos de la entrega.");
        string direccion = CampoTexto(e, "direccion");
        // The address is already trimmed, and anything shorter than 5 characters is rejected.
        if (direccion.Length < 5) throw new ArgumentException("Escriba la dirección de la entrega.");
        if (!DateOnly.TryParseExact(CampoTexto(e, "fecha"), "yyyy-MM-dd", out DateOnly dia))
            throw new ArgumentException("Indique el día de la entrega.");
        // Today is accepted; only earlier days are rejected, judged by the local clock.
        if (dia < DateOnly.FromDateTime(DateTime.Today))
            throw new ArgumentException("El día de la entrega ya pasó.");
        string tanda = CampoTexto(e, "tanda");
        var entrega = new JsonObject
        {
            ["uuid"] = Guid.TryParse(CampoTexto(e, "uuid"), out var u) ? u.ToString() : Guid.NewGuid().ToString(),
            ["direccion"] = direccion,
            ["fecha"] = dia.ToString("yyyy-MM-dd"),
            ["tanda"] = Tandas.Contains(tanda) ? tanda : "CUALQUIERA",
            ["armado"] = CampoBool(e, "armado"),
        };
        // Blank optional fields are left out of the object instead of being sent empty.
        foreach (string n in new[] { "sector", "referencia", "recibe", "telefono", "nota" })
            if (NullSiVacio(CampoTexto(e, n)) is { } valor)
                entrega[n] = valor;
        // The warehouse is sent only when it is positive.
        if (CampoEntero(e, "almacenId") is long a && a > 0)
            entrega["almacen_id"] = a;
        return entrega;
    }

    private static string NullSiVacio(string s) => string.IsNullOrWhiteSpace(s) ? null! : s;

    /// <summary>Tras un abono a separado: guarda el separado, registra el efectivo
    /// en el turno e imprime el recibo.</summary>
    private async Task<object> TrasAbonoAsync(JsonElement r, FormaPagoCaja forma, Cajero c, ConfigMueb cfg)
    {
        JsonElement sep = CampoObjeto(r, "separado");
        JsonElement ab = CampoObjeto(r, "abono");
        string? uuid = CampoTextoONulo(sep, "uuid");
        if (uuid is not null) _separadosCargados[uuid] = sep.Clone();
        object? im = null;
        if (ab.ValueKind == JsonValueKind.Object)
        {
            // Only payment code "01" books the amount into the shift and opens the drawer.
            if (forma?.Codigo == "01")
                EfectivoYaSubido(CampoTextoONulo(CampoObjeto(ab, "movimiento"), "uuid"), "INGRESO", CampoNumero(ab, "monto"),
                    "Abono separado " + CampoTextoONulo(sep, "numero") + " · " + CampoTextoONulo(sep, "cliente"), c.Id);
            im = await ImprimirMuebleriaAsync(TicketsMuebleria.ReciboAbono(sep, ab, forma?.Descripcion ?? "", this.App.Ventas.Config(), cfg.Tienda(cfg.AlmacenId), c.Nombre, AnchoMuebleria()));
            // The drawer is opened without awaiting, after printing; its failures are only logged.
            if (forma?.Codigo == "01" && GavetaActiva()) _ = AbrirGavetaEnSilencioAsync();
        }
        return new { r, impresion = im };
    }
}
