using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaNor.Core.Clientes;

using SytaNor.Core.Api;
using SytaNor.Core.Ventas;

/// <summary>Normalización y validación del RNC (9 dígitos) / cédula (11 dígitos) dominicanos.</summary>
public static class RncCedula
{
    /// <summary>Solo los dígitos; null si no queda ninguno.</summary>
    public static string Normalizar(string v)
        => v == null ? null : new string(v.Where(char.IsAsciiDigit).ToArray()) is { Length: > 0 } n ? n : null;

    /// <summary>Solo dígitos: un RNC de 9 con dígito verificador válido o una cédula de 11.</summary>
    public static bool Valido(string v)
        => v.All(char.IsAsciiDigit)
           ? v.Length switch { 9 => RncValido(v), 11 => true, _ => false }
           : false;

    /// <summary>Dígito verificador del RNC (pesos 7,9,8,6,5,4,3,2).</summary>
    public static bool RncValido(string rnc)
    {
        if (rnc.Length != 9 || !rnc.All(char.IsAsciiDigit)) return false;
        int[] pesos = [7, 9, 8, 6, 5, 4, 3, 2];
        int suma = 0;
        for (int i = 0; i < 8; i++) suma += (rnc[i] - '0') * pesos[i];
        int resto = suma % 11;
        // Remainder 0 maps to 2 and 1 to 1; otherwise 11 minus remainder. For example, a sum of
        // 101 leaves remainder 2, so the check digit is 9.
        int dv = resto == 0 ? 2 : resto == 1 ? 1 : 11 - resto;
        return dv == rnc[8] - '0';
    }

    /// <summary>Algoritmo de Luhn sobre los 11 dígitos de la cédula.</summary>
    public static bool CedulaValida(string ced)
    {
        if (ced.Length != 11 || !ced.All(char.IsAsciiDigit)) return false;
        int suma = 0;
        for (int i = 0; i < 10; i++)
        {
            // Even positions weigh 1 and odd positions 2; a product over 9 loses 9, so 7×2=14
            // counts as 5.
            int d = (ced[i] - '0') * (i % 2 == 0 ? 1 : 2);
            suma += d > 9 ? d - 9 : d;
        }
        // The outer modulo turns a sum ending in 0 into digit 0. A sum of 37 gives 3.
        int dv = (10 - suma % 10) % 10;
        return dv == ced[10] - '0';
    }
}
