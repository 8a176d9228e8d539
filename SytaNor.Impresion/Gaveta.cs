/*
 * Holds no state: each call builds a new pulse and opens and closes its own spooler handle or lp
 * process, so calls need no particular order. AbrirAsync checks the printer name and gets the
 * bytes from Pulso. On Windows the blocking spooler calls run on a pool thread; elsewhere the
 * bytes are piped into lp asynchronously.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SytaNor.Impresion;

/// <summary>
/// Gaveta de dinero conectada a la impresora de tickets: se abre con el pulso ESC p enviado
/// como trabajo crudo a esa impresora por la cola del sistema (winspool en Windows, CUPS
/// <c>lp -o raw</c> en los demás). Los fallos salen como <see cref="InvalidOperationException"/>
/// con un mensaje para la pantalla.
/// </summary>
public static class Gaveta
{
    /// <summary>
    /// ESC p m t1 t2: m = 0 (conector pin 2) o 1 (pin 5); encendido 25 × 2 ms = 50 ms y
    /// apagado 250 × 2 ms = 500 ms.
    /// </summary>
    internal static byte[] Pulso(int pin) => [0x1B, 0x70, (byte)pin, 25, 250];

    public static async Task AbrirAsync(string impresora, int pin)
    {
        if (string.IsNullOrWhiteSpace(impresora))
            throw new InvalidOperationException("Falta configurar la impresora de tickets.");
        var datos = Pulso(pin);
        // The winspool imports block, so Task.Run keeps them off the caller's thread.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            await Task.Run(() => EnviarWinspool(impresora, datos));
        else
            await EnviarLpAsync(impresora, datos);
    }

    private static async Task EnviarLpAsync(string impresora, byte[] datos)
    {
        // Redirecting the streams requires UseShellExecute to be false.
        var psi = new ProcessStartInfo("lp")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each item as its own argument, so a printer name containing spaces
        // stays whole.
        foreach (var a in new[] { "-d", impresora, "-o", "raw", "-t", "K-POS gaveta" }) psi.ArgumentList.Add(a);
        Process proc;
        // A Win32Exception here means lp could not be started at all.
        try { proc = Process.Start(psi)!; }
        catch (Win32Exception ex) { throw new InvalidOperationException("No se pudo abrir la gaveta: " + ex.Message, ex); }
        using (proc)
        {
            // Both output reads start before writing and waiting, so lp never blocks on a full
            // pipe while this method waits for it to exit.
            var error = proc.StandardError.ReadToEndAsync();
            var salida = proc.StandardOutput.ReadToEndAsync();
            // Writes to the raw BaseStream because a text writer would encode bytes above 127;
            // under UTF-8, the 250 in the pulse would become two bytes.
            await proc.StandardInput.BaseStream.WriteAsync(datos, 0, datos.Length);
            // Closing stdin gives lp end of input; without it lp would wait forever and
            // WaitForExit would never return.
            proc.StandardInput.Close();
            await Task.Run(proc.WaitForExit);
            // A nonzero exit code surfaces lp's stderr text in the message.
            if (proc.ExitCode != 0)
                throw new InvalidOperationException($"No se pudo abrir la gaveta en \"{impresora}\": {(await error).Trim()}");
            await salida;
        }
    }

    /// <summary>
    /// Runs the calls in the fixed order OpenPrinter, StartDoc, StartPage, Write, EndPage, EndDoc,
    /// Close. The nested finally blocks end the document and close the handle even when a step
    /// throws.
    /// </summary>
    private static void EnviarWinspool(string impresora, byte[] datos)
    {
        if (!OpenPrinter(impresora, out var h, IntPtr.Zero))
            throw new InvalidOperationException($"La impresora \"{impresora}\" no existe en este equipo.");
        try
        {
            // The RAW datatype makes the spooler hand the bytes to the printer without driver
            // rendering. pOutputFile stays null, so the job goes to the printer's own port.
            var doc = new DocInfo1 { pDocName = "K-POS gaveta", pDatatype = "RAW" };
            // StartDocPrinter returns the job id, and 0 means failure.
            if (StartDocPrinter(h, 1, ref doc) == 0) throw Fallo(impresora);
            try
            {
                if (!StartPagePrinter(h)) throw Fallo(impresora);
                // Writing counts as done only when every byte is written; for the pulse that means
                // all 5.
                var ok = WritePrinter(h, datos, datos.Length, out var escritos) && escritos == datos.Length;
                // The page is ended before ok is checked, so it closes whether or not the write
                // worked.
                EndPagePrinter(h);
                if (!ok) throw Fallo(impresora);
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>
    /// SetLastError on the imports is what makes GetLastWin32Error return the failing call's code
    /// here.
    /// </summary>
    private static InvalidOperationException Fallo(string impresora) =>
        new($"No se pudo abrir la gaveta en \"{impresora}\": {new Win32Exception(Marshal.GetLastWin32Error()).Message}");

    /// <summary>
    /// The three strings must stay in this order and be Unicode to match the DOC_INFO_1W layout
    /// that StartDocPrinterW reads at level 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string pDocName;
        public string? pOutputFile;
        public string pDatatype;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, ref DocInfo1 pDocInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);
}
