// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: el tipo de licencia que el informe declara.
namespace QuestPDF.Infrastructure;

public enum LicenseType
{
    /// <summary>
    /// Only Community; QuestPDF also has Professional and Enterprise.
    /// </summary>
    Community
}
