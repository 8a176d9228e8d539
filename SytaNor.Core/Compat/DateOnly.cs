/*
 * Keeps a single DateTime cut to midnight and passes every member through to it, so two values
 * built from different times of the same day compare and hash as equal. Construction, parsing and
 * arithmetic all go through the one normalising constructor. The attached converter lets
 * System.Text.Json read and write the type without any registration.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

/// <summary>
/// El <c>DateOnly</c> de .NET 6+ para net48: una fecha sin hora sobre <see cref="DateTime"/>,
/// solo con lo que llaman los archivos.
/// </summary>
[JsonConverter(typeof(DateOnlyJson))]
public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>
{
    /// <summary>
    /// Always midnight: the only constructor that sets it applies .Date, and default leaves it at
    /// DateTime.MinValue, which is midnight too.
    /// </summary>
    private readonly DateTime _dia;

    private DateOnly(DateTime dia) => _dia = dia.Date;

    /// <summary>
    /// An impossible day, such as month 13, throws ArgumentOutOfRangeException from DateTime.
    /// </summary>
    public DateOnly(int year, int month, int day) : this(new DateTime(year, month, day)) { }

    /// <summary>
    /// DateTime.MaxValue ends one tick before the next day, and .Date drops that tail, leaving the
    /// last day of year 9999 at midnight.
    /// </summary>
    public static DateOnly MaxValue => new(DateTime.MaxValue);

    public int Year => _dia.Year;
    public int Month => _dia.Month;
    public int Day => _dia.Day;
    /// <summary>
    /// Counts whole days since the first day of year 1 by dividing ticks by TicksPerDay
    /// (864,000,000,000), so that first day is 0 and the next is 1. The largest value, for
    /// MaxValue, is 3,652,058, which fits in an int.
    /// </summary>
    public int DayNumber => (int)(_dia.Ticks / TimeSpan.TicksPerDay);

    public static DateOnly FromDateTime(DateTime fecha) => new(fecha);

    public DateOnly AddDays(int dias) => new(_dia.AddDays(dias));
    /// <summary>
    /// Clamps to the end of the month, so day 31 plus one month lands on day 30 of a 30-day month.
    /// </summary>
    public DateOnly AddMonths(int meses) => new(_dia.AddMonths(meses));

    /// <summary>
    /// A mismatch throws FormatException; a time included in the format is parsed and then dropped.
    /// </summary>
    public static DateOnly ParseExact(string s, string formato, IFormatProvider? proveedor)
        => new(DateTime.ParseExact(s, formato, proveedor));

    public static bool TryParseExact(string? s, string formato, IFormatProvider? proveedor,
        DateTimeStyles estilo, out DateOnly resultado)
    {
        // On failure f is DateTime.MinValue, so resultado becomes the default value rather than
        // staying unset. On success any parsed time is dropped, unlike TryParse below.
        var ok = DateTime.TryParseExact(s, formato, proveedor, estilo, out var f);
        resultado = new(f);
        return ok;
    }

    public static bool TryParseExact(string? s, string formato, out DateOnly resultado)
        => TryParseExact(s, formato, DateTimeFormatInfo.CurrentInfo, DateTimeStyles.None, out resultado);

    public static bool TryParse(string? s, IFormatProvider? proveedor, out DateOnly resultado)
    {
        // Text that parses to a time other than midnight fails here instead of being cut down to
        // its day.
        var ok = DateTime.TryParse(s, proveedor, DateTimeStyles.None, out var f) && f.TimeOfDay == TimeSpan.Zero;
        resultado = ok ? new(f) : default;
        return ok;
    }

    public string ToString(string formato, IFormatProvider? proveedor) => _dia.ToString(formato, proveedor);
    public string ToString(string formato) => _dia.ToString(formato, CultureInfo.CurrentCulture);
    /// <summary>
    /// Uses the current culture's short date pattern, so the text differs between machines; JSON
    /// goes through the converter instead.
    /// </summary>
    public override string ToString() => _dia.ToString("d", CultureInfo.CurrentCulture);

    public int CompareTo(DateOnly otra) => _dia.CompareTo(otra._dia);
    public bool Equals(DateOnly otra) => _dia == otra._dia;
    public override bool Equals(object? obj) => obj is DateOnly d && Equals(d);
    public override int GetHashCode() => _dia.GetHashCode();

    public static bool operator ==(DateOnly a, DateOnly b) => a._dia == b._dia;
    public static bool operator !=(DateOnly a, DateOnly b) => a._dia != b._dia;
    public static bool operator <(DateOnly a, DateOnly b) => a._dia < b._dia;
    public static bool operator >(DateOnly a, DateOnly b) => a._dia > b._dia;
    public static bool operator <=(DateOnly a, DateOnly b) => a._dia <= b._dia;
    public static bool operator >=(DateOnly a, DateOnly b) => a._dia >= b._dia;
}

/// <summary>En JSON, como el de .NET: <c>"yyyy-MM-dd"</c>.</summary>
internal sealed class DateOnlyJson : JsonConverter<DateOnly>
{
    /// <summary>
    /// Needs a four-digit year and a two-digit month and day, and any other text throws
    /// FormatException. The invariant culture keeps the Gregorian calendar whatever the machine's
    /// culture is.
    /// </summary>
    public override DateOnly Read(ref Utf8JsonReader lector, Type tipo, JsonSerializerOptions opciones)
        => DateOnly.ParseExact(lector.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the same pattern and culture as Read, so a written value reads back as the same day.
    /// </summary>
    public override void Write(Utf8JsonWriter escritor, DateOnly valor, JsonSerializerOptions opciones)
        => escritor.WriteStringValue(valor.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
}
