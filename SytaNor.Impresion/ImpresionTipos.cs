namespace SytaNor.Impresion;

/// <summary>Página de códigos de la impresora.</summary>
public enum CodigoPagina
{
    Cp850,
    Ascii,
}

/// <summary>Intensidad de impresión.</summary>
public enum Intensidad
{
    /// <summary>
    /// Any value other than Normal makes the test page print darker.
    /// </summary>
    Normal,
    Oscura,
    MuyOscura
}

/// <summary>Lee la intensidad guardada en la configuración ("impresion_intensidad").</summary>
public static class IntensidadImpresion
{
    /// <summary>"oscura" y "muy_oscura"; cualquier otro valor, o ninguno, es Normal.</summary>
    public static Intensidad Leer(string? valor) => valor switch
    {
        "oscura" => Intensidad.Oscura,
        "muy_oscura" => Intensidad.MuyOscura,
        _ => Intensidad.Normal,
    };
}
