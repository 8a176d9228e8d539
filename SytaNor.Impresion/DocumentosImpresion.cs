namespace SytaNor.Impresion;

/// <summary>Factura o nota de crédito a imprimir (ticket o matricial).</summary>
public sealed class FacturaFiscal
{
    public string? empresa { get; set; }
    public string? rnc_empresa { get; set; }
    public string? ncf { get; set; }
    public string? tipo_ncf { get; set; }
    public string? cliente { get; set; }
    public string? rnc_cliente { get; set; }
    public string? fecha { get; set; }
    public decimal subtotal { get; set; }
    public decimal itbis { get; set; }
    public decimal total { get; set; }
    /// <summary>URL del QR del e-CF; solo se imprime con un NCF que empieza por 'E'.</summary>
    public string? qr_url { get; set; }
    public string? codigo_seguridad { get; set; }
    public string? fecha_firma { get; set; }
    public List<ItemFactura>? detalles { get; set; }
    /// <summary>Bloques a imprimir; nulo o vacío usa el layout por defecto.</summary>
    public List<LayoutBlock>? layout { get; set; }
}

/// <summary>Línea de la factura.</summary>
public sealed class ItemFactura
{
    public decimal cant { get; set; }
    public decimal precio { get; set; }
    /// <summary>Importe de la línea; nulo imprime cant × precio.</summary>
    public decimal? valor { get; set; }
    public string? desc { get; set; }
}

/// <summary>Reporte de turno, recibo u otro documento no fiscal.</summary>
public sealed class ReporteGeneral
{
    public string? reporte { get; set; }
    public string? empresa { get; set; }
    public string? cajero { get; set; }
    public int transacciones { get; set; }
    public decimal subtotal { get; set; }
    public decimal itbis { get; set; }
    public decimal total { get; set; }
    public decimal fondo_inicial { get; set; }
    public decimal ventas_efectivo { get; set; }
    public decimal otros_ingresos { get; set; }
    public decimal egresos { get; set; }
    public decimal esperado { get; set; }
    public decimal contado { get; set; }
    public decimal diferencia { get; set; }
    public List<ReporteFormaPago>? formas_pago { get; set; }
    public List<LayoutBlock>? layout { get; set; }
}

/// <summary>Total cobrado por forma de pago (bloque "formas_pago").</summary>
public sealed class ReporteFormaPago
{
    public string? descripcion { get; set; }
    public decimal total { get; set; }
}

/// <summary>
/// Bloque del layout: logo, header, subheader, divider, field, text, items_table,
/// formas_pago, total, qr_ecf o footer.
/// </summary>
public sealed class LayoutBlock
{
    public string? type { get; set; }
    public string? value { get; set; }
    public string? label { get; set; }
    /// <summary>Clave del total: "subtotal", "itbis" o "total".</summary>
    public string? key { get; set; }
    public string? @char { get; set; }
    public bool bold { get; set; }
}

/// <summary>Opciones del render ESC/POS.</summary>
public sealed class OpcionesEscPos
{
    /// <summary>Caracteres por línea: 48 en papel de 80 mm, 32 en 58 mm.</summary>
    public int Columnas { get; set; } = 48;
    /// <summary>QR por GS ( k; si no, la imagen rasterizada que se pase.</summary>
    public bool QrNativo { get; set; }
    public CodigoPagina Pagina { get; set; } = CodigoPagina.Cp850;
    public Intensidad Intensidad { get; set; } = Intensidad.Normal;
    public int LineasAlFinal { get; set; } = 4;
    public bool Cortar { get; set; } = true;
}
