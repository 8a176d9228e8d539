/*
 * Record equality here compares the two list references, not their contents.
 */
using System.Collections.Generic;

namespace SytaNor.Core.Api
{
    public sealed record RespuestaPrestamos(List<PrestamoDto> Prestamos, List<string> SinRango);
}
