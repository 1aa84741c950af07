/*
 * Keeps indicators in insertion order, which is the order the chart renderer calculates and draws
 * them. Remove drops the first matching entry and does nothing if it is absent.
 */
using System.Collections.Generic;

namespace CYSAREN.ChartEngine.Indicators;

public class IndicatorCollection
{
    private readonly List<IIndicator> indicators = new();

    public IReadOnlyList<IIndicator> Items => indicators;

    public void Add(IIndicator indicator)
    {
        indicators.Add(indicator);
    }

    public void Remove(IIndicator indicator)
    {
        indicators.Remove(indicator);
    }

    public void Clear()
    {
        indicators.Clear();
    }
}
