namespace SytaNor.Core.Ventas;

/// <summary>
/// Resolución de los resultados del Control OPOS de Balanza. Pura (sin OPOS
/// real): de los códigos devueltos sale el peso o el motivo del fallo. El
/// puente OPOS de la hoja llama a estas funciones. Ver docs/design/opos.md.
/// </summary>
public static class OposBalanza
{
    // ResultCode (OPOSConst)
    public const int Exito = 0;
    public const int Cerrado = 101;                // llamada antes de abrir
    public const int Reclamado = 102;              // otro proceso la tiene
    public const int NoReclamado = 103;            // método exclusivo sin reclamar
    public const int SinServicio = 104;            // driver OPOS ausente o falla
    public const int Deshabilitado = 105;          // entradas deshabilitadas
    public const int Ilegal = 106;                 // llamada inválida del estado actual
    public const int SinHardware = 107;
    public const int Apagado = 108;
    public const int NoExiste = 109;               // nombre lógico inexistente
    public const int Falla = 111;
    public const int TiempoAgotado = 112;          // TimeoutException (lectura)
    public const int Ocupado = 113;
    public const int Extendido = 114;              // ver ResultCodeExtended

    // ResultCodeExtended (balanza: sobrecarga, bajo cero, mismo peso)
    public const int Sobrepeso = 201;
    public const int BajoCero = 202;
    public const int MismoPeso = 203;

    /// <summary>Nombre técnico de un ResultCode OPOS, para diagnóstico.</summary>
    public static string Codigo(int rc) => rc switch
    {
        Exito => "OK",
        Cerrado => "CERRADO",
        Reclamado => "EN USO POR OTRO PROGRAMA",
        NoReclamado => "NO RECLAMADO",
        SinServicio => "SIN SERVICIO (driver)",
        Deshabilitado => "DESHABILITADO",
        Ilegal => "ILEGAL",
        SinHardware => "SIN HARDWARE",
        Apagado => "APAGADO",
        NoExiste => "NO EXISTE ESE NOMBRE",
        Falla => "FALLA",
        TiempoAgotado => "TIEMPO AGOTADO",
        Ocupado => "OCUPADO",
        Extendido => "EXTENDIDO",
        _ => rc.ToString(),
    };

    /// <summary>
    /// Motivo legible al fallar Open o Claim: el porqué concreto en vez del
    /// «OpenResult=-2» pelado.
    /// </summary>
    public static string ErrorAlAbrir(string paso, string nombre, int rc) => rc switch
    {
        NoExiste => $"No existe la balanza OPOS «{nombre}». Revise el nombre lógico en el programa del fabricante (p. ej. ZEBRA_SCALE).",
        SinServicio => $"El driver OPOS de «{nombre}» no carga. Reinstale el driver del fabricante (versión de 64 bits).",
        Reclamado => $"Otro programa tiene tomada la balanza (cierre el programa de prueba del fabricante).",
        SinHardware or Apagado => $"La balanza no responde: revise el cable USB y que esté encendida.",
        _ => $"La balanza OPOS «{nombre}» falló en {paso}: {Codigo(rc)}.",
    };

    /// <summary>
    /// Interpreta el resultado de ReadWeight combinado con los ResultCodeExtended.
    /// <paramref name="peso"/> viene en milésimas de la unidad de la balanza
    /// (<paramref name="unidadOpos"/>).
    /// </summary>
    public static ResultadoPeso Interpretar(int rc, int extendido, int peso, int unidadOpos, string unidad)
    {
        if (rc == Exito)
        {
            // A zero or negative reading gets the same "cero" code LectorBalanza returns, so
            // callers treat both sources alike.
            if (peso <= 0) return ResultadoPeso.Error("cero", "La balanza marca cero: coloque el producto.");
            // peso is in thousandths of the scale unit: 1250 with unidadOpos 2 becomes 1.25 kg,
            // then 1250 g, then 1.250 in kg.
            var enUnidadConfigurada = Convertir(peso / 1000m, unidadOpos, unidad);
            return new ResultadoPeso(true, enUnidadConfigurada);
        }

        if (rc == Extendido)
        {
            // extendido is only read when rc is Extendido; with any other rc it is ignored.
            return extendido switch
            {
                Sobrepeso => ResultadoPeso.Error("sobrecarga", "Sobrecarga: el producto pasa la capacidad de la balanza."),
                BajoCero => ResultadoPeso.Error("cero", "La balanza marca bajo cero: retire el producto y póngala en cero."),
                MismoPeso => ResultadoPeso.Error("inestable", "Es el mismo peso de antes: retire y vuelva a colocar el producto."),
                _ => ResultadoPeso.Error("no_lista", $"La balanza respondió el código {extendido}."),
            };
        }

        // Every outcome maps onto the codes LectorBalanza also uses: cero, inestable, sobrecarga,
        // no_lista and sin_respuesta.
        return rc switch
        {
            TiempoAgotado => ResultadoPeso.Error("inestable", "Sin peso estable: coloque el producto y espere a que la balanza se quede quieta."),
            SinHardware or Apagado => ResultadoPeso.Error("sin_respuesta", "La balanza no responde: revise el cable USB y que esté encendida."),
            Ocupado => ResultadoPeso.Error("no_lista", "La balanza está ocupada: intente otra vez."),
            _ => ResultadoPeso.Error("no_lista", $"La balanza no está lista ({Codigo(rc)})."),
        };
    }

    /// <summary>
    /// Convierte un valor devuelto por la balanza a la unidad configurada
    /// (kg; cualquier otra, libras), redondeado a 3 decimales.
    /// </summary>
    public static decimal Convertir(decimal valor, int unidadOpos, string unidad)
    {
        // Every unit passes through grams, so each needs one factor. Any code other than 1 to 4 is
        // treated as pounds.
        var gramos = unidadOpos switch
        {
            1 => valor,                          // gramos
            2 => valor * 1000m,                  // kilogramos
            3 => valor * 28.349523125m,          // onzas
            4 => valor * 453.59237m,             // libras
            _ => valor * 453.59237m,
        };
        // The unit match ignores case, so "KG" means kilograms, while null or any other text gives
        // pounds. For example, 16 oz is 453.59237 g, which is 0.454 kg or exactly 1.000 lb.
        return Math.Round(string.Equals(unidad, "kg", StringComparison.OrdinalIgnoreCase)
            ? gramos / 1000m
            : gramos / 453.59237m, 3, MidpointRounding.AwayFromZero);
    }
}
