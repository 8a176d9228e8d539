// Stands in for the K-ERP server's company logo (bootstrap empresa.logo_url): a PNG drawn once here
// with the company's initials, served publicly at /logo.png.
using System.Drawing;
using System.Drawing.Imaging;

namespace SytaNor.KErp;

public sealed partial class ServidorKErp
{
    byte[]? _logo;

    [Ruta("GET", "/logo.png", Publica = true)]
    object Logo(Peticion p) => new Archivo(_logo ??= DibujarLogo(Txt(_datos["empresa"]?["nombre_comercial"]) ?? "K"), "image/png");

    static byte[] DibujarLogo(string nombre)
    {
        var iniciales = string.Concat(nombre.Split([' '], StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => w[0]));
        using var bmp = new Bitmap(160, 80);
        using (var g = Graphics.FromImage(bmp))
        using (var letra = new Font(FontFamily.GenericSansSerif, 36, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            g.Clear(Color.White);
            g.DrawRectangle(Pens.Black, 0, 0, bmp.Width - 1, bmp.Height - 1);
            g.DrawString(iniciales, letra, Brushes.Black, new RectangleF(0, 0, bmp.Width, bmp.Height),
                new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
