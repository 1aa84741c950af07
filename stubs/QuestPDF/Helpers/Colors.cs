// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: los colores con nombre que usa el informe (paleta Material), como cadenas "#RRGGBB".
namespace QuestPDF.Helpers;

/// <summary>
/// Few shades here; QuestPDF holds the full Material palette.
/// </summary>
public static class Colors
{
    public const string White = "#FFFFFF";

    public static class Blue
    {
        public const string Darken2 = "#1976D2";
        public const string Darken3 = "#1565C0";
    }

    public static class Grey
    {
        public const string Lighten3 = "#EEEEEE";
        public const string Lighten2 = "#E0E0E0";
        public const string Darken1 = "#757575";
        public const string Darken2 = "#616161";
        public const string Darken3 = "#424242";
    }

    public static class Green
    {
        public const string Darken1 = "#43A047";
    }

    public static class Red
    {
        public const string Darken1 = "#E53935";
    }

    public static class Orange
    {
        public const string Darken2 = "#F57C00";
    }
}
