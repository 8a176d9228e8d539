using System.Globalization;

namespace SytaNor.Core.Ventas;

/// <summary>Lectura de un código de barras de balanza.</summary>
public sealed record LecturaBalanza(string CodigoProducto, decimal Valor);

/// <summary>Resultado del cálculo para una etiqueta; los montos listos para persistir.</summary>
public sealed record LineaBalanza(decimal Peso, decimal Cantidad, decimal Precio, decimal Total,
                                  string Detalle);

/// <summary>
/// Lectura y precio de las etiquetas de balanza (EAN13 con peso o precio en el código).
/// </summary>
public static class EtiquetaBalanza
{
    /// <summary>
    /// ¿El código escaneado es una etiqueta de báscula? Devuelve su valor (peso o precio según
    /// <see cref="ConfigBalanza.ValorEsPrecio"/>); null si no lo es.
    /// Verifica el dígito verificador y que el valor tenga entre 4 y 6 dígitos.
    /// </summary>
    public static LecturaBalanza? Leer(string codigo, ConfigBalanza c)
    {
        if (!c.Activa || codigo == null) return null;
        var s = codigo.Trim();
        if (s.Length is not (12 or 13) || !s.All(char.IsDigit)) return null;
        // A 12-digit code gets a leading zero so the same EAN13 check applies.
        if (!VerificadorValido(s.Length == 12 ? "0" + s : s)) return null;

        // Longer prefixes are tried first so a short prefix never claims a code meant for a longer
        // one that starts the same way.
        foreach (var pre in c.ListaPrefijos().OrderByDescending(x => x.Length))
        {
            if (!s.StartsWith(pre, StringComparison.Ordinal)) continue;
            // The final 1 is the check digit. Example: 13 digits, a 1-digit prefix and 5 product
            // digits leave 6 value digits.
            var restantes = s.Length - pre.Length - c.DigitosCodigo - 1; // cuerpo del payload
            if (restantes is < 4 or > 6) continue;
            var codProd = s.Substring(pre.Length, c.DigitosCodigo);
            var digits = s.Substring(pre.Length + c.DigitosCodigo, restantes);
            var v = decimal.Parse(digits, CultureInfo.InvariantCulture);
            // Decimales shifts the decimal point, so "01250" with 3 decimals reads as 1.250.
            for (var i = 0; i < c.Decimales; i++) v /= 10m;
            return v > 0 ? new LecturaBalanza(codProd, v) : null;
        }
        return null;
    }

    /// <summary>Dígito verificador estándar EAN13 sobre los primeros 12 dígitos.</summary>
    public static bool VerificadorValido(string ean13)
    {
        var suma = 0;
        for (var i = 0; i < 12; i++) suma += (ean13[i] - '0') * (i % 2 == 0 ? 1 : 3);
        // The outer % 10 maps a remainder of 0 to check digit 0 instead of 10.
        return (10 - suma % 10) % 10 == ean13[12] - '0';
    }

    /// <summary>Precio por unidad con impuesto incluido (redondeado a 2 decimales).</summary>
    public static decimal PrecioConItbis(decimal precioSinItbis, decimal impuestoPct)
        => CalculoVenta.R2(CalculoVenta.R2(precioSinItbis) + CalculoVenta.R2(precioSinItbis * impuestoPct / 100m));

    /// <summary>
    /// Calcula la línea de venta a partir de la lectura. En modo precio la cantidad sale de dividir
    /// el total leído entre el precio unitario; en modo peso, total = cantidad × precio. La cantidad
    /// guardada nunca es menor que 0,01. El precio unitario se ajusta para que el total de la línea
    /// se acerque lo más posible al total calculado.
    /// </summary>
    public static LineaBalanza Calcular(decimal precioSinItbis, decimal impuestoPct,
                                        LecturaBalanza l, ConfigBalanza c)
    {
        var precio = PrecioConItbis(precioSinItbis, impuestoPct);
        decimal cantidad, total;
        if (c.ValorEsPrecio)
        {
            total = CalculoVenta.R2(l.Valor);
            cantidad = precio > 0m ? Math.Round(total / precio, 3, MidpointRounding.AwayFromZero) : 0m;
        }
        else
        {
            cantidad = Math.Round(l.Valor, 3, MidpointRounding.AwayFromZero);
            total = CalculoVenta.R2(cantidad * precio);
        }

        // The quantity is stored with 2 decimals and at least 0.01, which also keeps AjustarPrecio
        // from dividing by zero.
        var cantidadGuardable = Math.Max(0.01m, CalculoVenta.R2(cantidad));
        var precioGuardable = AjustarPrecio(total, cantidadGuardable, impuestoPct, precioSinItbis);

        var unidad = string.IsNullOrWhiteSpace(c.Unidad) ? "lb" : c.Unidad.Trim();
        var detalle = $"{cantidad.ToString("0.000", CultureInfo.InvariantCulture)} {unidad} x {precio.ToString("N2", CultureInfo.InvariantCulture)}";
        // Peso keeps the 3-decimal quantity. Cantidad and Total use the stored values.
        return new LineaBalanza(cantidad, cantidadGuardable, precioGuardable, TotalLinea(precioGuardable, cantidadGuardable, impuestoPct), detalle);
    }

    /// <summary>Total (con impuesto) de una línea a partir de sus componentes ya guardados.</summary>
    public static decimal TotalLinea(decimal precio, decimal cantidad, decimal impuestoPct)
        => CalculoVenta.R2(precio * cantidad) + CalculoVenta.R2(precio * cantidad * (impuestoPct / 100m));

    private static decimal AjustarPrecio(decimal total, decimal cantidad, decimal impuestoPct, decimal precioCatalogo)
    {
        if (total <= 0m) return precioCatalogo;
        if (TotalLinea(precioCatalogo, cantidad, impuestoPct) == total) return precioCatalogo;

        // The search starts from the pre-tax unit price implied by the total, at 4 decimals.
        var baseUnitaria = Math.Round(total / (1m + impuestoPct / 100m) / cantidad, 4, MidpointRounding.AwayFromZero);
        var mejor = baseUnitaria;
        var distancia = Math.Abs(TotalLinea(baseUnitaria, cantidad, impuestoPct) - total);
        // Steps of 0.0001 go up to ±0.2 around the start. The loop stops at an exact match, and a
        // tie keeps the earlier candidate.
        for (var paso = 1; paso <= 2000 && distancia > 0m; paso++)
        {
            foreach (var candidato in new[]
            {
                baseUnitaria + paso * 0.0001m,
                baseUnitaria - paso * 0.0001m
            })
            {
                if (candidato < 0m) continue;
                var d = Math.Abs(TotalLinea(candidato, cantidad, impuestoPct) - total);
                if (d >= distancia) continue;
                mejor = candidato;
                distancia = d;
            }
        }
        return mejor;
    }
}
