namespace SytaNor.Impresion;

/// <summary>Página de códigos de la impresora.</summary>
public enum CodigoPagina
{
    Pc850,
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
