using System.Collections.Generic;

namespace CYSAREN.ChartEngine.Drawing;

// Herramientas de dibujo del gráfico (líneas de tendencia…), en el orden en que se añaden
public class DrawingManager
{
    private readonly List<IDrawingTool> _tools = new();

    public IReadOnlyList<IDrawingTool> Items => _tools;

    public void Add(IDrawingTool tool)
    {
        _tools.Add(tool);
    }
}
