/*
 * Holds one price bar: its time, plus open, high, low, close and volume as decimals.
 */
using System;

namespace CYSAREN.ChartEngine.Models;

public class Candle
{
    public DateTime Time { get; set; }

    public decimal Open { get; set; }

    public decimal High { get; set; }

    public decimal Low { get; set; }

    public decimal Close { get; set; }

    public decimal Volume { get; set; }
}
