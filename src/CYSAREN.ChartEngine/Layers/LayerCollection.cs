/*
 * Keeps layers sorted by ascending ZIndex, re-sorting on each Add, so the renderer draws higher
 * layers later and on top. List.Sort is unstable, so layers with equal ZIndex values may not keep
 * their insertion order.
 */
using System;
using System.Collections.Generic;

namespace CYSAREN.ChartEngine.Layers;

public class LayerCollection
{
    private readonly List<IChartLayer> layers = new();

    public IReadOnlyList<IChartLayer> Items => layers;

    public void Add(IChartLayer layer)
    {
        layers.Add(layer);

        layers.Sort(
            (a, b) =>
                a.ZIndex.CompareTo(
                    b.ZIndex));
    }

    public void Remove(IChartLayer layer)
    {
        layers.Remove(layer);
    }

    public void Clear()
    {
        layers.Clear();
    }
}
