namespace CYSAREN.Backtesting;

public sealed class BacktestTrade
{
    public required DateTime EntryDate { get; init; }
    public required decimal EntryPrice { get; init; }
    public required DateTime ExitDate { get; init; }
    public required decimal ExitPrice { get; init; }
    /// <summary>
    /// Percent, not a fraction: entry 50 and exit 55 give 10.
    /// </summary>
    public required decimal ReturnPct { get; init; }

    // True si la posición seguía abierta al terminar el periodo del backtest; en
    // ese caso la salida se valora al último cierre disponible en el periodo pedido.
    public required bool StillOpenAtEnd { get; init; }
}

public sealed class BacktestEquityPoint
{
    public required DateTime Date { get; init; }

    // Equity base 100 al inicio.
    public required decimal StrategyEquity { get; init; }
    /// <summary>
    /// Same base-100 scale, compounded on every session's close-to-close change.
    /// </summary>
    public required decimal BuyHoldEquity { get; init; }
}

public sealed class BacktestResult
{
    public const string Disclaimer =
        "Backtest histórico con precios reales, sin IA ni coste. La rentabilidad " +
        "pasada de una estrategia mecánica (SMA20/SMA50/RSI14) no garantiza " +
        "resultados futuros. No incluye comisiones, deslizamiento (slippage) ni " +
        "fiscalidad, y asume una única posición a mercado por señal, sin " +
        "apalancamiento — un backtest es una herramienta educativa, no una " +
        "promesa de rentabilidad.";

    public required BacktestStrategyType Strategy { get; init; }
    public required DateTime StartDate { get; init; }
    public required DateTime EndDate { get; init; }

    // Sesiones evaluadas desde el primer punto con el indicador calculado, pudiendo
    // ser menos que las sesiones disponibles en el rango pedido.
    public required int TotalDays { get; init; }

    /// <summary>
    /// Final equity minus 100, so an equity of 112.5 ends as 12.5.
    /// </summary>
    public required decimal StrategyTotalReturnPct { get; init; }
    public required decimal BuyHoldTotalReturnPct { get; init; }
    /// <summary>
    /// Largest fall from a running peak, in percent: a peak of 120 falling to 90 gives 25.
    /// </summary>
    public required decimal StrategyMaxDrawdownPct { get; init; }
    public required decimal BuyHoldMaxDrawdownPct { get; init; }

    public required int TradeCount { get; init; }
    public required int WinningTrades { get; init; }
    /// <summary>
    /// Zero when there are no trades; the trade still open at the end counts too.
    /// </summary>
    public required decimal WinRatePct { get; init; }
    public required decimal AverageTradeReturnPct { get; init; }

    public string Ticker { get; init; } = "";

    public required List<BacktestTrade> Trades { get; init; } = [];
    public required List<BacktestEquityPoint> EquityCurve { get; init; } = [];
}
