// Stands in for the K-ERP server: runs ServidorKErp as a process.
// Usage: KErp.exe [port (0 = any free one)] [data file (default: KErp.datos.json beside the exe)] [state file to keep state across runs]
namespace SytaNor.KErp;

static class Program
{
    static void Main(string[] args)
    {
        var puerto = args.Length > 0 ? int.Parse(args[0]) : 0;
        var servidor = new ServidorKErp(args.Length > 1 ? args[1] : ServidorKErp.DatosPorDefecto, args.Length > 2 ? args[2] : null);
        servidor.Iniciar(puerto);
        Console.WriteLine("K-ERP (sustituto) escuchando en " + servidor.Direccion);
        foreach (var c in servidor.Codigos)
            Console.WriteLine($"Caja {c.Key}: código de emparejamiento {c.Value}");
        Console.Out.Flush();
        // Sigue hasta que se le mate el proceso.
        Thread.Sleep(Timeout.Infinite);
    }
}
