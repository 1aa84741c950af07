// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: las fuentes del PDF. PdfSharpCore en Linux necesita quien le dé los ficheros: todo texto va
// en DejaVu Sans (paquete Debian fonts-dejavu-core; fonts-dejavu-extra añade la cursiva real).
using PdfSharpCore.Fonts;

namespace QuestPDF.Fluent;

internal sealed class DejaVuFontResolver : IFontResolver
{
    private const string FontFolder = "/usr/share/fonts/truetype/dejavu";

    public string DefaultFontName => "DejaVu Sans";

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        string face = "DejaVuSans" + (isBold ? "-Bold" : "") + (isItalic ? (isBold ? "Oblique" : "-Oblique") : "");
        if (File.Exists(FontPath(face)))
            return new FontResolverInfo(face);

        // Sin fonts-dejavu-extra no hay cursiva: el texto sale recto
        return new FontResolverInfo(isBold ? "DejaVuSans-Bold" : "DejaVuSans");
    }

    public byte[] GetFont(string faceName) => File.ReadAllBytes(FontPath(faceName));

    private static string FontPath(string faceName) => Path.Combine(FontFolder, faceName + ".ttf");
}
