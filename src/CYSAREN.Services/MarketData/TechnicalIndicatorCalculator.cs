/*
 * Turns a price history into technical-analysis results: trailing percentage returns, a per-bar
 * indicator series, a Paranoia snapshot, and a text summary of buy, neutral and sell votes. Each
 * public entry point first sorts the input by date into a new list; the private helpers index that
 * list by position and assume ascending order. Series helpers return nullable arrays aligned
 * one-to-one with the sorted bars, where null marks warm-up or missing inputs, and ComputeParanoia
 * chains several of them. The Classify methods map indicator values to "Compra", "Venta" or
 * "Neutral", and Calculate tallies those labels before CombineSignal picks the overall verdict. No
 * state is kept between calls.
 */
using CYSAREN.Services.MarketData;

namespace CYSAREN.Services.MarketData;

public static class TechnicalIndicatorCalculator
{
    /// <summary>
    /// Measures every window back from the last bar's date, not from the current clock. With fewer
    /// than two bars it returns a freshly constructed AssetPerformance with no properties set.
    /// </summary>
    public static AssetPerformance CalculatePerformance(IReadOnlyList<HistoricalPrice> history)
    {
        if (history == null || history.Count < 2)
        {
            return new AssetPerformance();
        }

        // Sorting is required because ReturnSince treats ordered[0] as the oldest bar and
        // ordered[^1] as the newest, and it takes the last match as the latest bar at or before a
        // date.
        var ordered = history.OrderBy(h => h.Date).ToList();
        var last = ordered[^1];
        var lastDate = last.Date;

        // The YTD baseline date is the last day of the previous year, so ReturnSince uses the
        // final bar dated on or before it, which is the last bar of the prior year.
        return new AssetPerformance
        {
            Return1W = ReturnSince(ordered, lastDate.AddDays(-7)),
            Return1M = ReturnSince(ordered, lastDate.AddMonths(-1)),
            Return3M = ReturnSince(ordered, lastDate.AddMonths(-3)),
            Return6M = ReturnSince(ordered, lastDate.AddMonths(-6)),
            ReturnYtd = ReturnSince(ordered, new DateTime(lastDate.Year - 1, 12, 31)),
            Return1Y = ReturnSince(ordered, lastDate.AddYears(-1)),
        };
    }

    /// <summary>
    /// The series may begin up to seven days after sinceDate and still produce a return. For
    /// example, if the first bar is five days after sinceDate, no bar is at or before it, so
    /// ordered[0] becomes the baseline. If the first bar is ten days after, the result is null.
    /// </summary>
    private static decimal? ReturnSince(List<HistoricalPrice> ordered, DateTime sinceDate)
    {
        // Ventana de retroceso: si la serie empieza demasiado tarde no calculamos.
        if (ordered[0].Date > sinceDate.AddDays(7))
        {
            return null;
        }

        // LastOrDefault depends on the ascending sort to find the latest bar not after sinceDate.
        // The ordered[0] fallback is reached only within the seven-day tolerance above.
        var baseline = ordered.LastOrDefault(h => h.Date <= sinceDate) ?? ordered[0];
        var last = ordered[^1];

        // A zero close would divide by zero. A baseline sharing the last bar's date, for instance
        // when every bar has the same date, would give a zero-length window.
        if (baseline.Close == 0 || baseline.Date == last.Date)
        {
            return null;
        }

        // The result is a percentage, not a fraction. For example, a baseline close of 100 and a
        // last close of 110 give (110 − 100) / 100 × 100 = 10.
        return (last.Close - baseline.Close) / baseline.Close * 100m;
    }

    /// <summary>
    /// MACD and Paranoia are computed once for the whole series and then indexed per bar. SMA and
    /// RSI are recomputed from scratch at every index, so cost grows with count × period. Rsi14
    /// comes from RsiAt's simple-average RSI, not the Wilder smoothing used inside Paranoia, so the
    /// two RSI figures differ.
    /// </summary>
    public static List<TechnicalSeriesPoint> CalculateSeries(IReadOnlyList<HistoricalPrice> history)
    {
        if (history == null || history.Count == 0)
        {
            return new List<TechnicalSeriesPoint>();
        }

        var ordered = history.OrderBy(h => h.Date).ToList();
        // Both tuples hold arrays of length ordered.Count, which is what makes macd[i] and
        // paranoia[i] line up with ordered[i].
        var (macd, macdSignal) = ComputeMacd(ordered);
        var (paranoia, paranoiaFilter, bandSup, bandInf, bandSupExt, bandInfExt) = ComputeParanoia(ordered);
        var points = new List<TechnicalSeriesPoint>(ordered.Count);
        for (var i = 0; i < ordered.Count; i++)
        {
            points.Add(new TechnicalSeriesPoint
            {
                Date = ordered[i].Date,
                Close = ordered[i].Close,
                Volume = ordered[i].Volume,
                Sma20 = SmaAt(ordered, i, 20),
                Sma50 = SmaAt(ordered, i, 50),
                Rsi14 = RsiAt(ordered, i, 14),
                MacdLine = macd[i],
                MacdSignal = macdSignal[i],
                Paranoia = paranoia[i],
                ParanoiaFilter = paranoiaFilter[i],
                ParanoiaBandSup = bandSup[i],
                ParanoiaBandInf = bandInf[i],
                ParanoiaBandSupExt = bandSupExt[i],
                ParanoiaBandInfExt = bandInfExt[i]
            });
        }

        return points;
    }

    /// <summary>
    /// Paranoia first exists at index 78: the stochastic SMA needs index 78, the ratio signal needs
    /// 59 and RSI(27) needs 27. Histories of fewer than 79 bars therefore return null. Null is also
    /// returned when the last bar lacks a value.
    /// </summary>
    public static AssetParanoiaIndicator CalculateParanoiaSnapshot(IReadOnlyList<HistoricalPrice> history)
    {
        if (history == null || history.Count == 0)
        {
            return null;
        }

        var ordered = history.OrderBy(h => h.Date).ToList();
        var (paranoia, paranoiaFilter, _, _, _, _) = ComputeParanoia(ordered);
        var value = paranoia[^1];
        var filter = paranoiaFilter[^1];
        if (!value.HasValue || !filter.HasValue)
        {
            return null;
        }

        return new AssetParanoiaIndicator
        {
            Value = value.Value,
            Filter = filter.Value,
            Signal = ClassifyParanoia(value.Value, filter.Value)
        };
    }

    // MACD (12, 26) con señal EMA(9) sobre la línea. La línea se publica a partir
    // de la barra 25 y la señal cuando ya acumula 9 valores de línea.
    private static (decimal?[] line, decimal?[] signal) ComputeMacd(List<HistoricalPrice> ordered)
    {
        var count = ordered.Count;
        var line = new decimal?[count];
        var signal = new decimal?[count];
        if (count == 0)
        {
            return (line, signal);
        }

        // 0.2 is 2/(9+1), the same 2/(n+1) rule that gives the other two alphas.
        const decimal fastAlpha = 2m / 13m;   // EMA(12)
        const decimal slowAlpha = 2m / 27m;   // EMA(26)
        const decimal signalAlpha = 0.2m;     // EMA(9)
        const int warmup = 25;
        const int signalLength = 9;

        // Both EMAs are seeded with the first close rather than an SMA, so the earliest published
        // values still depend on where the series starts.
        decimal fastEma = ordered[0].Close;
        decimal slowEma = ordered[0].Close;
        decimal signalEma = default;
        var signalStarted = false;

        for (var i = 0; i < count; i++)
        {
            var close = ordered[i].Close;
            // Standard EMA recurrence. With fastAlpha ≈ 0.1538, a previous EMA of 10 and a close
            // of 13 give 13 × 0.1538 + 10 × 0.8462 ≈ 10.46.
            fastEma = i == 0 ? close : close * fastAlpha + fastEma * (1m - fastAlpha);
            slowEma = i == 0 ? close : close * slowAlpha + slowEma * (1m - slowAlpha);

            // The EMAs keep updating during warm-up; only the output is held back.
            if (i < warmup)
            {
                continue;
            }

            var macdValue = fastEma - slowEma;
            line[i] = macdValue;

            // The signal EMA is seeded with the first published line value, at index 25.
            signalEma = signalStarted ? macdValue * signalAlpha + signalEma * (1m - signalAlpha) : macdValue;
            signalStarted = true;

            // The signal is first published at index 33 = 25 + 9 − 1, so a MACD signal on the last
            // bar needs at least 34 bars.
            if (i >= warmup + signalLength - 1)
            {
                signal[i] = signalEma;
            }
        }

        return (line, signal);
    }

    // Paranoia: combinación ponderada de RSI de Wilder (27), la desviación del cociente
    // EMA(6)/EMA(60) respecto a su EMA(10) y un estocástico de 70 barras suavizado con
    // SMA(10). Filtro: EMA(8) de Paranoia. Bandas: SMA(60) ±1.1σ y WMA(89) ±1.8σ.
    private static (
        decimal?[] paranoia,
        decimal?[] paranoiaFilter,
        decimal?[] bandSup,
        decimal?[] bandInf,
        decimal?[] bandSupExt,
        decimal?[] bandInfExt)
        ComputeParanoia(List<HistoricalPrice> ordered)
    {
        var count = ordered.Count;
        var paranoia = new decimal?[count];
        var paranoiaFilter = new decimal?[count];
        var bandSup = new decimal?[count];
        var bandInf = new decimal?[count];
        var bandSupExt = new decimal?[count];
        var bandInfExt = new decimal?[count];
        if (count == 0)
        {
            return (paranoia, paranoiaFilter, bandSup, bandInf, bandSupExt, bandInfExt);
        }

        // Wilder RSI(27) is null through index 26. It is entirely null when there are 27 bars or
        // fewer.
        var rsi = ComputeWilderRsi(ordered, 27);

        const decimal ratioFastAlpha = 2m / 7m;     // EMA(6)
        const decimal ratioSlowAlpha = 2m / 61m;    // EMA(60)
        const decimal ratioSignalAlpha = 2m / 11m;  // EMA(10)
        // The ratio and its signal are published from index 59, the 60th bar, matching the EMA(60)
        // length. The EMAs themselves run from the first bar.
        const int ratioWarmup = 59;

        var ratios = new decimal?[count];
        var ratioSignal = new decimal?[count];
        var stochastic70 = new decimal?[count];
        var stochasticSma10 = new decimal?[count];

        decimal ratioFast = default;
        decimal ratioSlow = default;
        decimal ratioSignalEma = default;
        var ratioSignalStarted = false;

        for (var i = 0; i < count; i++)
        {
            var close = ordered[i].Close;
            ratioFast = i == 0 ? close : close * ratioFastAlpha + ratioFast * (1m - ratioFastAlpha);
            ratioSlow = i == 0 ? close : close * ratioSlowAlpha + ratioSlow * (1m - ratioSlowAlpha);
            if (i >= ratioWarmup)
            {
                // A zero slow EMA yields a neutral ratio of 1 instead of dividing by zero.
                var ratio = ratioSlow == 0 ? 1m : ratioFast / ratioSlow;
                ratios[i] = ratio;
                // The EMA(10) of the ratio is seeded with the first ratio, at index 59.
                ratioSignalEma = ratioSignalStarted
                    ? ratio * ratioSignalAlpha + ratioSignalEma * (1m - ratioSignalAlpha)
                    : ratio;
                ratioSignalStarted = true;
                ratioSignal[i] = ratioSignalEma;
            }

            // The 70-bar window ends at i and is first complete at index 69. A missing High or Low
            // falls back to the close.
            if (i >= 69)
            {
                var highest = decimal.MinValue;
                var lowest = decimal.MaxValue;
                for (var w = i - 70 + 1; w <= i; w++)
                {
                    var h = ordered[w].High ?? ordered[w].Close;
                    var l = ordered[w].Low ?? ordered[w].Close;
                    if (h > highest) highest = h;
                    if (l < lowest) lowest = l;
                }

                // A flat window gives 50 instead of dividing by zero. For example, a highest of
                // 120, a lowest of 100 and a close of 115 give 75.
                stochastic70[i] = highest == lowest
                    ? 50m
                    : (close - lowest) / (highest - lowest) * 100m;
            }

            // 78 = 69 + 10 − 1 is the first index whose ten-bar window holds only filled
            // stochastic values. Any missing value aborts the window and leaves the SMA null.
            if (i >= 78)
            {
                decimal sum = default;
                var present = 0;
                for (var w = i - 10 + 1; w <= i; w++)
                {
                    if (!stochastic70[w].HasValue)
                    {
                        present = 0;
                        break;
                    }

                    sum += stochastic70[w].Value;
                    present++;
                }

                if (present == 10)
                {
                    stochasticSma10[i] = sum / 10m;
                }
            }

            // All three inputs must exist, which first happens at index 78.
            if (rsi[i].HasValue && ratioSignal[i].HasValue && stochasticSma10[i].HasValue)
            {
                // RSI and the stochastic are mapped from 0..100 to −1..1. buyRatio is the
                // percentage deviation of the ratio from its own EMA(10). The weights sum to 100,
                // and the total is divided by 30. For example, RSI 60 → 0.2, ratio 1.02 against
                // signal 1.01 → ≈0.990, and stochastic 75 → 0.5 give (4.72 + 61.19 + 7.3) / 30 ≈
                // 2.44.
                var rsiNorm = (rsi[i].Value - 50m) / 50m;
                var buyRatio = ratioSignal[i].Value == 0 ? 0m : (ratios[i].Value / ratioSignal[i].Value - 1m) * 100m;
                var stochasticNorm = (stochasticSma10[i].Value - 50m) / 50m;
                paranoia[i] = (rsiNorm * 23.6m + buyRatio * 61.8m + stochasticNorm * 14.6m) / 3m / 10m;
            }
        }

        // The EMA(8) filter is seeded with the first non-null Paranoia value. Bars with no
        // Paranoia keep a null filter and do not reset the EMA.
        const decimal filterAlpha = 2m / 9m;  // EMA(8) sobre Paranoia
        decimal filterEma = default;
        var filterStarted = false;
        for (var i = 0; i < count; i++)
        {
            if (paranoia[i].HasValue)
            {
                filterEma = filterStarted
                    ? paranoia[i].Value * filterAlpha + filterEma * (1m - filterAlpha)
                    : paranoia[i].Value;
                filterStarted = true;
                paranoiaFilter[i] = filterEma;
            }
        }

        // Inner bands first appear at index 78 + 59 = 137 and outer bands at 78 + 88 = 166, so
        // they need at least 138 and 167 bars. Each deviation is measured around its own band
        // centre, the SMA for the inner band and the WMA for the outer.
        var sma60 = ComputeRollingSma(paranoia, 60);
        var stDev60 = ComputeRollingStdev(paranoia, 60, sma60);
        var wma89 = ComputeRollingWma(paranoia, 89);
        var wmaStDev89 = ComputeRollingStdev(paranoia, 89, wma89);
        for (var i = 0; i < count; i++)
        {
            if (sma60[i].HasValue && stDev60[i].HasValue)
            {
                // For example, an SMA of 2 with σ 0.5 gives an upper band of 2.55 and a lower band
                // of 1.45.
                var bandWidth1 = 1.1m * stDev60[i].Value;
                bandSup[i] = sma60[i].Value + bandWidth1;
                bandInf[i] = sma60[i].Value - bandWidth1;
            }

            if (wma89[i].HasValue && wmaStDev89[i].HasValue)
            {
                var bandWidth2 = 1.8m * wmaStDev89[i].Value;
                bandSupExt[i] = wma89[i].Value + bandWidth2;
                bandInfExt[i] = wma89[i].Value - bandWidth2;
            }
        }

        return (paranoia, paranoiaFilter, bandSup, bandInf, bandSupExt, bandInfExt);
    }

    // SMA(n) alineada con la serie de entrada: los primeros n-1 puntos, y cualquier
    // ventana con algún valor nulo, quedan en null.
    private static decimal?[] ComputeRollingSma(decimal?[] source, int period)
    {
        var count = source.Length;
        var result = new decimal?[count];
        // If count < period the loop never runs and every entry stays null. Each window is summed
        // from scratch and abandoned at its first null.
        for (var i = period - 1; i < count; i++)
        {
            decimal sum = default;
            var allPresent = true;
            for (var j = i - period + 1; j <= i; j++)
            {
                if (!source[j].HasValue)
                {
                    allPresent = false;
                    break;
                }

                sum += source[j]!.Value;
            }

            if (allPresent)
            {
                result[i] = sum / period;
            }
        }

        return result;
    }

    // WMA(n): suma ponderada con pesos 1..n y denominador n(n+1)/2, misma
    // convención de null que las demás utilidades sobre source decimal?[] alineado.
    private static decimal?[] ComputeRollingWma(decimal?[] source, int period)
    {
        var count = source.Length;
        var result = new decimal?[count];
        // The newest value gets weight n and the oldest gets weight 1. For period 3 the
        // denominator is 6, and values 1, 2, 4 give (1 + 4 + 12) / 6 ≈ 2.83.
        var denominator = (decimal)(period * (period + 1)) / 2m;
        for (var i = period - 1; i < count; i++)
        {
            decimal weighted = default;
            var allPresent = true;
            for (var offset = 1; offset <= period; offset++)
            {
                // offset 1 maps to the oldest index in the window, i − period + 1.
                var index = i - period + offset;
                if (!source[index].HasValue)
                {
                    allPresent = false;
                    break;
                }

                weighted += source[index]!.Value * offset;
            }

            if (allPresent)
            {
                result[i] = weighted / denominator;
            }
        }

        return result;
    }

    // Desviación estándar poblacional de los n valores de la ventana respecto a la
    // media indicada; null si falta la media o algún valor de la ventana.
    private static decimal?[] ComputeRollingStdev(decimal?[] source, int period, decimal?[] mean)
    {
        var count = source.Length;
        var result = new decimal?[count];
        for (var i = period - 1; i < count; i++)
        {
            // Indices where the supplied mean is null are skipped, so this series can never start
            // earlier than the mean's own series.
            if (!mean[i].HasValue)
            {
                continue;
            }

            decimal sumSquaredDiff = default;
            var allPresent = true;
            for (var j = i - period + 1; j <= i; j++)
            {
                if (!source[j].HasValue)
                {
                    allPresent = false;
                    break;
                }

                var diff = source[j]!.Value - mean[i]!.Value;
                sumSquaredDiff += diff * diff;
            }

            if (allPresent)
            {
                var variance = sumSquaredDiff / period;
                // The square root is taken in double and cast back, so precision is limited to
                // double's and not decimal's.
                result[i] = (decimal)Math.Sqrt((double)variance);
            }
        }

        return result;
    }

    // RSI de Wilder: siembra con la media aritmética de las primeras ganancias/pérdidas
    // del período y suaviza el resto con avg = (avg_anterior*(periodo-1) + valor)/periodo.
    private static decimal?[] ComputeWilderRsi(List<HistoricalPrice> ordered, int period)
    {
        var count = ordered.Count;
        var result = new decimal?[count];
        // Seeding reads changes at indices 1..period, so it needs at least period + 1 bars. The
        // first RSI lands at index period.
        if (count <= period)
        {
            return result;
        }

        decimal gainSum = default;
        decimal lossSum = default;
        // A zero change falls into the else branch and adds nothing to lossSum.
        for (var i = 1; i <= period; i++)
        {
            var change = ordered[i].Close - ordered[i - 1].Close;
            if (change > 0)
            {
                gainSum += change;
            }
            else
            {
                lossSum += -change;
            }
        }

        var avgGain = gainSum / period;
        var avgLoss = lossSum / period;
        result[period] = WilderRsiValue(avgGain, avgLoss);

        for (var i = period + 1; i < count; i++)
        {
            var change = ordered[i].Close - ordered[i - 1].Close;
            var gain = change > 0 ? change : 0m;
            var loss = change < 0 ? -change : 0m;
            // Wilder smoothing. With period 27, a previous avgGain of 1 and a new gain of 2 give
            // (26 + 2) / 27 ≈ 1.037.
            avgGain = (avgGain * (period - 1) + gain) / period;
            avgLoss = (avgLoss * (period - 1) + loss) / period;
            result[i] = WilderRsiValue(avgGain, avgLoss);
        }

        return result;
    }

    private static decimal WilderRsiValue(decimal avgGain, decimal avgLoss)
    {
        // A zero average loss returns 100 even when the average gain is also zero, so a perfectly
        // flat series reads 100.
        if (avgLoss == 0)
        {
            return 100m;
        }

        if (avgGain == 0)
        {
            return 0m;
        }

        // For example, avgGain 2 and avgLoss 1 give rs = 2 and an RSI of 100 − 100/3 ≈ 66.67.
        var rs = avgGain / avgLoss;
        return 100m - (100m / (1m + rs));
    }

    /// <summary>
    /// Simple average of the closes in the window ending at index. It is null until index reaches
    /// period − 1.
    /// </summary>
    private static decimal? SmaAt(List<HistoricalPrice> ordered, int index, int period)
    {
        if (index < period - 1)
        {
            return null;
        }

        decimal sum = default;
        for (var i = index - period + 1; i <= index; i++)
        {
            sum += ordered[i].Close;
        }

        return sum / period;
    }

    /// <summary>
    /// Plain averages of the last period changes ending at index, recomputed on each call. index
    /// must be at least period because the window reads ordered[index − period]. When there are no
    /// gains, rs is 0 and the formula returns 0 without a special case.
    /// </summary>
    private static decimal? RsiAt(List<HistoricalPrice> ordered, int index, int period)
    {
        if (index < period)
        {
            return null;
        }

        decimal gainSum, lossSum;
        gainSum = default;
        lossSum = default;
        for (var i = index - period + 1; i <= index; i++)
        {
            var change = ordered[i].Close - ordered[i - 1].Close;
            if (change > 0)
            {
                gainSum += change;
            }
            else
            {
                lossSum += -change;
            }
        }

        var avgGain = gainSum / period;
        var avgLoss = lossSum / period;

        if (avgLoss == 0)
        {
            return 100m;
        }

        var rs = avgGain / avgLoss;
        return 100m - (100m / (1m + rs));
    }

    /// <summary>
    /// Price above its SMA counts as buy, and exact equality is neutral.
    /// </summary>
    public static string ClassifySma(decimal price, decimal sma) =>
        price > sma ? "Compra" : price < sma ? "Venta" : "Neutral";

    /// <summary>
    /// Thresholds are inclusive. An RSI of exactly 70 is a sell and exactly 30 is a buy.
    /// </summary>
    public static string ClassifyRsi(decimal rsi) =>
        rsi >= 70m ? "Venta" : rsi <= 30m ? "Compra" : "Neutral";

    public static string ClassifyMacd(decimal macdLine, decimal macdSignal) =>
        macdLine > macdSignal ? "Compra" : macdLine < macdSignal ? "Venta" : "Neutral";

    public static string ClassifyParanoia(decimal paranoia, decimal filter) =>
        paranoia > filter ? "Compra" : paranoia < filter ? "Venta" : "Neutral";

    /// <summary>
    /// A side wins only with a strict majority over both others, and ties go to neutral. For
    /// example, buy 4, sell 4, neutral 2 gives Neutral, as does buy 5, neutral 5.
    /// </summary>
    public static string CombineSignal(int buy, int neutral, int sell) =>
        buy > sell && buy > neutral ? "Compra"
        : sell > buy && sell > neutral ? "Venta"
        : "Neutral";

    public static string ClassifyCci(decimal cci) =>
        cci >= 100m ? "Venta" : cci <= -100m ? "Compra" : "Neutral";

    public static string ClassifyStochastic(decimal percentK) =>
        percentK >= 80m ? "Venta" : percentK <= 20m ? "Compra" : "Neutral";

    /// <summary>
    /// %R lives in −100..0, so −20 and above is a sell and −80 and below is a buy.
    /// </summary>
    public static string ClassifyWilliamsR(decimal percentR) =>
        percentR >= -20m ? "Venta" : percentR <= -80m ? "Compra" : "Neutral";

    /// <summary>
    /// A trend strength of 20 or less is neutral whatever the DI values say.
    /// </summary>
    public static string ClassifyAdx(decimal adx, decimal plusDi, decimal minusDi) =>
        adx <= 20m ? "Neutral"
        : plusDi > minusDi ? "Compra"
        : plusDi < minusDi ? "Venta"
        : "Neutral";

    /// <summary>
    /// The 15-bar minimum matches RSI(14), which needs index 14. Indicators needing more history
    /// are silently left out. For example, with 15 bars the rows are SMA(10), RSI, %K and %R. MACD
    /// needs 34 bars, ADX 29, and Paranoia 79.
    /// </summary>
    public static AssetTechnicalIndicators Calculate(IReadOnlyList<HistoricalPrice> history)
    {
        if (history == null || history.Count < 15)
        {
            return null;
        }

        var ordered = history.OrderBy(h => h.Date).ToList();
        var close = ordered[^1].Close;
        var rows = new List<string>();
        int buy = 0, neutral = 0, sell = 0;

        // Closes over rows and the three counters. Any label other than "Compra" or "Venta" counts
        // as neutral.
        void Add(string nombre, decimal valor, string senal)
        {
            var icon = senal == "Compra" ? "🟢" : senal == "Venta" ? "🔴" : "🟡";
            // N2 formats with two decimals and group separators under the current culture.
            rows.Add($"{nombre}: {valor:N2}  {icon} {senal}");
            if (senal == "Compra")
            {
                buy++;
            }
            else if (senal == "Venta")
            {
                sell++;
            }
            else
            {
                neutral++;
            }
        }

        var sma10 = Sma(ordered, 10);
        if (sma10.HasValue)
        {
            Add("Media móvil simple (10)", sma10.Value, ClassifySma(close, sma10.Value));
        }

        var sma20 = Sma(ordered, 20);
        if (sma20.HasValue)
        {
            Add("Media móvil simple (20)", sma20.Value, ClassifySma(close, sma20.Value));
        }

        var sma50 = Sma(ordered, 50);
        if (sma50.HasValue)
        {
            Add("Media móvil simple (50)", sma50.Value, ClassifySma(close, sma50.Value));
        }

        var sma100 = Sma(ordered, 100);
        if (sma100.HasValue)
        {
            Add("Media móvil simple (100)", sma100.Value, ClassifySma(close, sma100.Value));
        }

        var sma200 = Sma(ordered, 200);
        if (sma200.HasValue)
        {
            Add("Media móvil simple (200)", sma200.Value, ClassifySma(close, sma200.Value));
        }

        var rsi = Rsi(ordered, 14);
        if (rsi.HasValue)
        {
            Add("Índice de fuerza relativa (14)", rsi.Value, ClassifyRsi(rsi.Value));
        }

        var (macdLine, macdSignal) = ComputeMacd(ordered);
        var macdValue = macdLine[^1];
        var macdSignalValue = macdSignal[^1];
        if (macdValue.HasValue && macdSignalValue.HasValue)
        {
            Add("MACD (12, 26, 9)", macdValue.Value, ClassifyMacd(macdValue.Value, macdSignalValue.Value));
        }

        // Only the last Paranoia and filter values are used. The bands computed alongside them are
        // discarded.
        var (paranoia, paranoiaFilter, _, _, _, _) = ComputeParanoia(ordered);
        var paranoiaValue = paranoia[^1];
        var paranoiaFilterValue = paranoiaFilter[^1];
        if (paranoiaValue.HasValue && paranoiaFilterValue.HasValue)
        {
            Add("Índice Paranoia (no oficial)", paranoiaValue.Value, ClassifyParanoia(paranoiaValue.Value, paranoiaFilterValue.Value));
        }

        var cci = Cci(ordered, 20);
        if (cci.HasValue)
        {
            Add("Índice del canal de materias primas (20)", cci.Value, ClassifyCci(cci.Value));
        }

        var stoch = StochasticK(ordered, 14);
        if (stoch.HasValue)
        {
            Add("Estocástico %K (14)", stoch.Value, ClassifyStochastic(stoch.Value));
        }

        var williamsR = WilliamsR(ordered, 14);
        if (williamsR.HasValue)
        {
            Add("Rango de porcentaje de Williams (14)", williamsR.Value, ClassifyWilliamsR(williamsR.Value));
        }

        var (adx, plusDi, minusDi) = AdxSnapshot(ordered, 14);
        if (adx.HasValue && plusDi.HasValue && minusDi.HasValue)
        {
            Add("Índice direccional medio (14)", adx.Value, ClassifyAdx(adx.Value, plusDi.Value, minusDi.Value));
        }

        if (rows.Count == 0)
        {
            return null;
        }

        var overall = CombineSignal(buy, neutral, sell);
        return new AssetTechnicalIndicators
        {
            OverallSignal = overall,
            BuyCount = buy,
            NeutralCount = neutral,
            SellCount = sell,
            Rows = rows
        };
    }

    private static decimal? Sma(List<HistoricalPrice> ordered, int period)
    {
        return SmaAt(ordered, ordered.Count - 1, period);
    }

    private static decimal? Rsi(List<HistoricalPrice> ordered, int period)
    {
        return RsiAt(ordered, ordered.Count - 1, period);
    }

    // CCI (Commodity Channel Index) sobre el precio típico de las últimas n barras.
    private static decimal? Cci(List<HistoricalPrice> ordered, int period)
    {
        // High and Low fall back to the close when missing, so the typical price becomes the
        // close.
        if (ordered.Count < period)
        {
            return null;
        }

        var start = ordered.Count - period;
        var typicalPrices = new decimal[period];
        for (var i = 0; i < period; i++)
        {
            var bar = ordered[start + i];
            typicalPrices[i] = ((bar.High ?? bar.Close) + (bar.Low ?? bar.Close) + bar.Close) / 3m;
        }

        var smaTp = typicalPrices.Average();
        // This is the mean absolute deviation from the window average, not a standard deviation. A
        // zero deviation returns 0 instead of dividing by zero.
        var meanDeviation = typicalPrices.Average(tp => Math.Abs(tp - smaTp));
        if (meanDeviation == 0m)
        {
            return 0m;
        }

        var currentTp = typicalPrices[^1];
        // For example, a mean typical price of 100, a mean deviation of 2 and a current value of
        // 103 give 3 / 0.03 = 100, which ClassifyCci reads as a sell.
        return (currentTp - smaTp) / (0.015m * meanDeviation);
    }

    // Estocástico %K: misma ventana high-low que WilliamsR, escalado a [0, 100].
    private static decimal? StochasticK(List<HistoricalPrice> ordered, int period)
    {
        if (ordered.Count < period)
        {
            return null;
        }

        var (highestHigh, lowestLow) = HighLow(ordered, period);
        if (highestHigh == lowestLow)
        {
            return 50m;
        }

        var close = ordered[^1].Close;
        // For example, high 120, low 100 and close 115 give 75. Williams %R over the same window
        // is always %K − 100.
        return (close - lowestLow) / (highestHigh - lowestLow) * 100m;
    }

    // Williams %R: misma ventana high-low que StochasticK, escalado a [-100, 0].
    private static decimal? WilliamsR(List<HistoricalPrice> ordered, int period)
    {
        if (ordered.Count < period)
        {
            return null;
        }

        var (highestHigh, lowestLow) = HighLow(ordered, period);
        if (highestHigh == lowestLow)
        {
            return -50m;
        }

        var close = ordered[^1].Close;
        // With the same example, (120 − 115) / 20 × −100 = −25.
        return (highestHigh - close) / (highestHigh - lowestLow) * -100m;
    }

    /// <summary>
    /// Expects at least period bars. Both callers check this first.
    /// </summary>
    private static (decimal highestHigh, decimal lowestLow) HighLow(List<HistoricalPrice> ordered, int period)
    {
        var start = ordered.Count - period;
        var highestHigh = decimal.MinValue;
        var lowestLow = decimal.MaxValue;
        for (var i = start; i < ordered.Count; i++)
        {
            var high = ordered[i].High ?? ordered[i].Close;
            var low = ordered[i].Low ?? ordered[i].Close;
            if (high > highestHigh) highestHigh = high;
            if (low < lowestLow) lowestLow = low;
        }

        return (highestHigh, lowestLow);
    }

    // ADX con suavizado de Wilder sobre True Range y +DM/-DM. El primer ADX es la
    // media de los primeros DX del período; después
    // ADX_i = (ADX_{i-1} * (período - 1) + DX_i) / período.
    private static (decimal? adx, decimal? plusDi, decimal? minusDi) AdxSnapshot(
        List<HistoricalPrice> ordered, int period)
    {
        // A DX first appears at i = period, and the first ADX, averaging period DX values, is
        // formed at index 2·period − 1, which is 27 for period 14.
        if (ordered.Count < (period * 2) + 1)
        {
            return (null, null, null);
        }

        decimal smoothTr = default, smoothPlus = default, smoothMinus = default;
        decimal dxSum = default;
        int initCount = default;
        decimal? adx = null;

        for (var i = 1; i < ordered.Count; i++)
        {
            var high = ordered[i].High ?? ordered[i].Close;
            var low = ordered[i].Low ?? ordered[i].Close;
            var prevHigh = ordered[i - 1].High ?? ordered[i - 1].Close;
            var prevLow = ordered[i - 1].Low ?? ordered[i - 1].Close;
            var prevClose = ordered[i - 1].Close;

            var upMove = high - prevHigh;
            var downMove = prevLow - low;
            // Only the larger positive move counts. When the up move and the down move are equal,
            // both directional movements are zero.
            var plusDm = upMove > downMove && upMove > 0 ? upMove : 0m;
            var minusDm = downMove > upMove && downMove > 0 ? downMove : 0m;
            // True range covers any gap from the previous close as well as the bar's own range.
            var tr = Math.Max(high - low, Math.Max(Math.Abs(high - prevClose), Math.Abs(low - prevClose)));

            // The seed is a plain sum of the first period values, not an average. No DI is
            // computed until that sum is complete at i = period.
            if (i <= period)
            {
                smoothTr += tr;
                smoothPlus += plusDm;
                smoothMinus += minusDm;
                if (i < period)
                {
                    continue;
                }
            }
            else
            {
                // Wilder smoothing on running sums, S − S/n + x. It keeps the same scale as the
                // seed sum, which cancels in the DI ratios.
                smoothTr = smoothTr - (smoothTr / period) + tr;
                smoothPlus = smoothPlus - (smoothPlus / period) + plusDm;
                smoothMinus = smoothMinus - (smoothMinus / period) + minusDm;
            }

            var pdi = smoothTr == 0 ? 0m : smoothPlus / smoothTr * 100m;
            var mdi = smoothTr == 0 ? 0m : smoothMinus / smoothTr * 100m;
            var sum = pdi + mdi;
            // DX is the percentage gap between the two DIs. If both are zero, DX is 0.
            var dx = sum == 0 ? 0m : Math.Abs(pdi - mdi) / sum * 100m;

            if (!adx.HasValue)
            {
                dxSum += dx;
                initCount++;
                if (initCount == period)
                {
                    adx = dxSum / period;
                }
            }
            else
            {
                adx = (adx.Value * (period - 1) + dx) / period;
            }
        }

        if (!adx.HasValue)
        {
            return (null, null, null);
        }

        // The final DIs use the last smoothed sums, so they equal the DIs of the last loop
        // iteration.
        var finalPdi = smoothTr == 0 ? 0m : smoothPlus / smoothTr * 100m;
        var finalMdi = smoothTr == 0 ? 0m : smoothMinus / smoothTr * 100m;
        return (adx, finalPdi, finalMdi);
    }
}
