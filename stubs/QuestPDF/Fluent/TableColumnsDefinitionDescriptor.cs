// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: las columnas de una tabla, de ancho proporcional.
namespace QuestPDF.Fluent;

public sealed class TableColumnsDefinitionDescriptor
{
    internal List<float> RelativeWidths { get; } = new();

    public void RelativeColumn(float size = 1) => RelativeWidths.Add(size);
}
