namespace SytaNor.App;

/// <summary>
/// Opciones de salida para el <see cref="FormatoTicket"/>. Se guardan con las claves
/// ticket_desc_completa / ticket_precio_itbis.
/// </summary>
/// <param name="DescripcionCompleta">
/// true: imprimir la descripción del artículo tal cual. false: descripción truncada.
/// </param>
/// <param name="PrecioConItbis">
/// true: imprimir el precio con ITBIS incluido. false: precio sin ITBIS.
/// </param>
public sealed record OpcionesTicket(bool DescripcionCompleta, bool PrecioConItbis)
{
    /// <summary>Modo por defecto: descripción truncada y precio sin ITBIS.</summary>
    public static readonly OpcionesTicket Normal = new(false, false);

    /// <summary>
    /// Key under which DescripcionCompleta is saved; changing this text leaves choices saved under
    /// the old key unread.
    /// </summary>
    public const string ClaveDescripcion = "ticket_desc_completa";
    /// <summary>
    /// Key for PrecioConItbis; must differ from ClaveDescripcion so both choices keep separate
    /// values.
    /// </summary>
    public const string ClavePrecio = "ticket_precio_itbis";
}
