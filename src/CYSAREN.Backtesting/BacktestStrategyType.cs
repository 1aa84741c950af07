using CYSAREN.Services.MarketData;

namespace CYSAREN.Backtesting;

/// <summary>
/// Any value the engine does not handle explicitly falls back to Combined.
/// </summary>
public enum BacktestStrategyType
{
    // Votacion 3-way sobre SMA20+SMA50+RSI14.
    Combined = 0,

    // Solo SMA20/SMA50.
    Sma = 1,

    // Solo RSI14.
    Rsi = 2,

    // Solo cruce de la línea MACD con su señal.
    Macd = 3,

    // Solo señal Paranoia frente a su filtro.
    Paranoia = 4,
}
