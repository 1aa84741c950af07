/*
 * Owns a candle list that callers change only through Clear, Add and AddRange, and read through a
 * read-only view. Replacing the data means Clear followed by AddRange.
 */
using CYSAREN.ChartEngine.Models;
using System.Collections.Generic;

namespace CYSAREN.ChartEngine.Data;

public class ChartDataSeries
{
    private readonly List<Candle> candles = new();

    public IReadOnlyList<Candle> Candles => candles;

    public int Count => candles.Count;

    public Candle this[int index] => candles[index];

    public void Clear()
    {
        candles.Clear();
    }

    public void Add(Candle candle)
    {
        candles.Add(candle);
    }

    public void AddRange(IEnumerable<Candle> list)
    {
        candles.AddRange(list);
    }
}
