/*
 * Contract for chart indicators. Calculate takes a read-only candle list, and Draw paints into a
 * rectangle and is passed a candle list again.
 */
using Avalonia;
using Avalonia.Media;
using CYSAREN.ChartEngine.Models;

using System.Collections.Generic;

namespace CYSAREN.ChartEngine.Indicators;

public interface IIndicator
{
    string Name { get; }

    void Calculate(IReadOnlyList<Candle> candles);

    void Draw(
        DrawingContext context,
        Rect area,
        IReadOnlyList<Candle> candles);
}
