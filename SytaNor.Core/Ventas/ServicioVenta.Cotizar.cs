using SytaNor.Core.Abstracciones;
using SytaNor.Core.Api;
using SytaNor.Core.Firma;

namespace SytaNor.Core.Ventas;

public sealed partial class ServicioVenta
{
    /// <summary>Calcula el total SIN cobrar ni tocar el carrito. Es la misma cuenta
    /// que usa Vender() (funciona offline).</summary>
    public (TotalesVenta Totales, string Tipo) Cotizar(IReadOnlyList<LineaSolicitud> lineas,
        decimal descuentoGlobalPct, long? clienteId, string? tipo = null)
    {
        try
        {
            // Uses the same type resolution and cart building as VenderAsync. It skips the
            // revocation, shift, stock and payment checks and stores nothing.
            var codigo = TipoPedido(tipo, clienteId);
            return (CalculoVenta.Calcular(Carrito(lineas, Tasas(), Comprobantes.EsExento(codigo),
                                                  NivelPrecio(clienteId)), descuentoGlobalPct), codigo);
        }
        catch (ArgumentException ex) { throw new VentaException(ex.Message); }
    }

    /// <summary>El tipo (código DGII) de la venta: el elegido, o si no hay ninguno
    /// el que corresponde por defecto al cliente.</summary>
    private string TipoPedido(string? tipo, long? clienteId)
    {
        // An explicit type goes through Comprobantes.Codigo. When it has no mapping, the raw text
        // is used as the code.
        if (tipo is { Length: > 0 })
            return Comprobantes.Codigo(tipo) ?? tipo;
        var cliente = clienteId is { } id ? _ventas.Cliente(id) : null;
        // The default depends on how many numbers remain in each series, so the same client can
        // get a different type as sequences run out.
        return Comprobantes.PorDefecto(cliente, _ventas.ComprobantesRestantes(), PreferirSerieF());
    }

    /// <summary>Los tipos que se ofrecen para este cliente en la caja, con el
    /// preferido por defecto.</summary>
    public (IReadOnlyList<OpcionComprobante> Opciones, string Preferido) TiposComprobante(long? clienteId)
    {
        var cliente = clienteId is { } id ? _ventas.Cliente(id) : null;
        var restantes = _ventas.ComprobantesRestantes();
        return (Comprobantes.Opciones(cliente, restantes),
                Comprobantes.PorDefecto(cliente, restantes, PreferirSerieF()));
    }

    /// <summary>Si la serie F es la preferida de la caja.
    /// Sin bootstrap aun, cae al default.</summary>
    private bool PreferirSerieF()
    {
        // A missing bootstrap yields false instead of throwing, so a type can still be resolved
        // before the first sync.
        try { return Config().Caja.PreferirSerieF; }
        catch (VentaException) { return false; }
    }

    /// <summary>Si el ERP habilita varios niveles de precio. Sin bootstrap, false.</summary>
    public bool VariosPrecios() { try { return Config().Precios?.Varios == true; } catch (VentaException) { return false; } }

    /// <summary>
    /// Only the exact value "1" turns this on. A missing key or any other text means off.
    /// </summary>
    public bool ModoColmado() => _local.LeerConfig(ClaveModoColmado) == "1";
    public bool BloquearSinExistencia() => _local.LeerConfig(ClaveBloquearSinExistencia) == "1";

    private void ValidarExistencia(TotalesVenta tot)
    {
        // Quantities are summed per product across lines and scaled by presentation factor: 2
        // boxes with factor 12 plus 3 loose units need 27. Free lines and products without stock
        // control are ignored. A null stock counts as 0, and negative stock is shown as 0.
        var faltantes = tot.Lineas
            .Where(l => l.Origen.ProductoId is not null)
            .GroupBy(l => l.Origen.ProductoId!.Value)
            .Select(g => (Prod: Producto(g.Key),
                          Qty: g.Sum(l => l.Origen.Cantidad * l.Origen.Factor)))
            .Where(x => x.Prod is { ControlaStock: true } && (x.Prod.Stock ?? 0m) < x.Qty)
            .Select(x => $"{x.Prod!.Descripcion} (hay {Math.Max(0m, x.Prod.Stock ?? 0):0.##}, lleva {x.Qty:0.##})")
            .ToList();
        if (faltantes.Count > 0)
            throw new VentaException("No hay existencia suficiente: " + string.Join("; ", faltantes) + ". Esta caja no vende sin existencia.");
    }

    /// <summary>
    /// Any other value, including a missing key, gives 0.
    /// </summary>
    public decimal ItbisVentasVarias() => _local.LeerConfig(ClaveItbisVarias) switch
    {
        "18" => 18m,
        "16" => 16m,
        _ => 0m
    };

    /// <summary>
    /// Per-line price levels need both the ERP's several-prices flag and the local setting set to
    /// "1".
    /// </summary>
    public bool EligePrecioPorLinea() => VariosPrecios() && _local.LeerConfig(ClaveElegirPrecio) == "1";

    /// <summary>Nivel de precio efectivo del cliente (1 a 3). Sin varios precios o sin
    /// cliente con nivel 2 o 3 → 1.</summary>
    public int NivelPrecio(long? clienteId) =>
        clienteId is long cid && VariosPrecios() && _ventas.Cliente(cid)?.NivelPrecio is int n and >= 2 and <= 3
            ? n : 1;

    /// <summary>Precio base del catálogo según el nivel del cliente actual.</summary>
    public decimal PrecioPara(ProductoLocal p, long? clienteId) => p.PrecioNivel(NivelPrecio(clienteId));

    /// <summary>¿Esta caja vende con unidades/presentaciones? Lo manda el ERP en el
    /// bootstrap. Sin bootstrap aún, apagado.</summary>
    public bool UsaPresentaciones()
    {
        try { return Config().Presentaciones == true; }
        catch (VentaException) { return false; }
    }

    /// <summary>Resuelve la presentación que el cajero eligió. El precio nunca se
    /// adivina por nombre: o vino el id exacto o la línea cobra a precio de unidad.
    /// Si ya no está en la caja (se dio de baja o cambió el catálogo) la venta se
    /// rechaza antes que cobrar el precio de unidad sin avisar.</summary>
    public PresentacionLocal? Presentacion(ProductoLocal p, long? presentacionId)
    {
        // No presentation id means the line is priced per unit. An id that cannot be resolved
        // throws instead of falling back.
        if (presentacionId is not long id) return null;
        if (!UsaPresentaciones())
            throw new VentaException($"La venta por presentación no está activa. Quite la presentación de \"{p.Descripcion}\".");
        return (p.Presentaciones ?? []).FirstOrDefault(x => x.Id == id)
            ?? throw new VentaException($"La presentación de \"{p.Descripcion}\" ya no existe en esta caja. Sincronice y vuelva a agregarla.");
    }

    /// <summary>Precio que cobra la presentación según el nivel del cliente.</summary>
    public decimal PrecioPara(ProductoLocal p, long? clienteId, long? presentacionId)
    {
        var pr = Presentacion(p, presentacionId);
        return pr == null ? PrecioPara(p, clienteId) : pr.PrecioPara(p, NivelPrecio(clienteId));
    }

    /// <summary>Producto del catálogo local con el ITBIS resuelto a porcentaje.</summary>
    public ProductoLocal? Producto(long id) => _ventas.Producto(id, Tasas());

    private List<LineaCarrito> Carrito(IReadOnlyList<LineaSolicitud> lineas,
        IReadOnlyDictionary<long, decimal> tasas, bool exento = false, int nivel = 1)
    {
        if (lineas.Count == 0) throw new VentaException("El carrito está vacío.");
        var list = new List<LineaCarrito>();
        // Per-line levels are considered only when some line carries one. A line level outside 1
        // to 3 falls back to the client's level.
        var eligePorLinea = lineas.Any(l => l.Nivel.HasValue) && EligePrecioPorLinea();
        foreach (var l in lineas)
        {
            var nivelLinea = eligePorLinea && l.Nivel is >= 1 and <= 3 ? l.Nivel.Value : nivel;
            if (l.ProductoId is long id)
            {
                var p = _ventas.Producto(id, tasas)
                    ?? throw new VentaException($"Producto {id} no existe en esta caja.");
                // An explicit price overrides the catalog price. Zero is accepted; negative is
                // rejected.
                if (l.Precio is decimal pr && pr < 0)
                    throw new VentaException($"Precio inválido en \"{p.Descripcion}\".");
                var desc = string.IsNullOrWhiteSpace(l.Detalle) ? p.Descripcion : $"{p.Descripcion} {l.Detalle.Trim()}";
                var pres = Presentacion(p, l.PresentacionId);
                // Presentation lines carry that presentation's DGII unit, id, name and factor.
                // Plain product lines and free lines use unit 43.
                if (pres != null)
                    list.Add(new LineaCarrito(id, desc, l.Precio ?? pres.PrecioPara(p, nivelLinea),
                                              l.Cantidad, l.DescuentoPct,
                                              exento ? 0m : p.ImpuestoPct, pres.UnidadDgii,
                                              pres.Id, pres.Nombre, pres.Factor));
                else
                    list.Add(new LineaCarrito(id, desc, l.Precio ?? p.PrecioNivel(nivelLinea),
                                              l.Cantidad, l.DescuentoPct, exento ? 0m : p.ImpuestoPct, UnidadMedida: 43));
            }
            else
            {
                if (string.IsNullOrWhiteSpace(l.Descripcion) || l.Precio is null)
                    throw new VentaException("Producto libre sin descripción o precio.");
                // A free line without a tax percentage defaults to 18. Exempt types force 0.
                list.Add(new LineaCarrito(null, l.Descripcion.Trim(), l.Precio.Value, l.Cantidad,
                                          l.DescuentoPct, exento ? 0m : (l.ImpuestoPct ?? 18m), UnidadMedida: 43));
            }
        }
        return list;
    }

    /// <summary>Reintenta la firma de una venta que quedó PENDIENTE (sin internet).</summary>
    public async Task<VentaLocal> ReintentarFirmaAsync(string uuid, CancellationToken ct = default)
    {
        var v = _ventas.Venta(uuid) ?? throw new VentaException("Venta no encontrada.");
        // A sale already signed is returned as it is, so repeated retries never sign it twice.
        if (v.Estado == VentaLocal.Firmada) return v;
        var cert = _local.LeerCertificado()
            ?? throw new VentaException("Esta caja no tiene certificado digital.");
        return await FirmarAsync(v, cert.Emisor, ct);
    }

    /// <summary>Firma el XML y persiste. Reutiliza el firmador ya cargado; si no lo
    /// está, carga primero el certificado.</summary>
    private async Task<VentaLocal> FirmarAsync(VentaLocal v, EmisorInfo emisor, CancellationToken ct)
    {
        try
        {
            await AsegurarFirmadorAsync(ct);
            // The expiry is read back from the stored document, so a retry signs with the date
            // fixed at sale time.
            var fechaJson = v.Documento["ECF"]?["Encabezado"]?["IdDoc"]?["FechaVencimientoSecuencia"]?.GetValue<string>();
            var r = await _firmador.FirmarAsync(new SolicitudFirma(
                DocumentoEcf.TipoDe(v.Encf), v.Encf, emisor.Rnc, emisor.RazonSocial,
                emisor.Ambiente,
                // La firma va en formato AAAA-MM-DD; el json guarda dd-MM-yyyy.
                fechaJson is null ? null : $"{fechaJson[6..]}-{fechaJson[3..5]}-{fechaJson[..2]}",
                v.Documento), ct);
            _ventas.GuardarFirma(v.Uuid, r);
            // Re-read after saving so the caller gets the stored state, not the pre-signing copy.
            return _ventas.Venta(v.Uuid)!;
        }
        catch (Exception ex) when (ex is FirmadorException or VentaException)
        {
            // Venta guardada local; queda PENDIENTE_FIRMA y se reintenta después.
            throw new VentaException($"La venta {v.Numero} ({v.Encf}) quedó guardada pero no se pudo firmar: {ex.Message} Use \"Reintentar firma\".");
        }
    }

}
