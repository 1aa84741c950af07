using System.Collections.Generic;

namespace CYSAREN.ChartEngine.Drawing;

// Chart drawing tools (trend lines…), in the order they are added
public class DrawingManager
{
    private readonly List<IDrawingTool> tools = new();

    /// <summary>
    /// Read-only view of the tools. Hit testing walks it in this order, so later tools win on
    /// overlap.
    /// </summary>
    public IReadOnlyList<IDrawingTool> Items => tools;

    public void Add(IDrawingTool tool)
    {
        tools.Add(tool);
    }
}
