using System.Collections.Generic;

namespace SytaNor.Core.Api;

// Niveles de precio de la empresa para la Caja: si hay varios y cómo se llaman.
// Los nombres vienen del servidor; la caja usa "Precio N" como ultimo recurso
// si el diccionario falta o el nombre está vacío.
public sealed record PreciosBootstrap(
    bool Varios,
    Dictionary<string, string>? Nombres = null)
{
    /// <summary>
    /// Keys match plain decimal text: level 2 looks up "2", so a key "02" is missed and gives
    /// "Precio 2".
    /// </summary>
    public string Nombre(int nivel)
        => Nombres is { } d && d.TryGetValue(nivel.ToString(), out var n) && !string.IsNullOrWhiteSpace(n)
            ? n
            : $"Precio {nivel}";
}
