/*
 * Wraps a mutable candle list with a count and an indexer that read straight from it.
 */
using System.Collections.Generic;
using CYSAREN.ChartEngine.Models;

namespace CYSAREN.ChartEngine.Data;

public class ChartData
{
    public List<Candle> Candles { get; } = new();

    public int Count => Candles.Count;

    public Candle this[int index]
        => Candles[index];
}
