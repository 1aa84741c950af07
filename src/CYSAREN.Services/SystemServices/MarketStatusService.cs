using System;

namespace CYSAREN.Services.SystemServices;

/// <summary>Estado del mercado de cotizaciones (BME — un solo mercado).</summary>
public sealed class MarketStatusService
{
    private static readonly MarketStatusService _instance = new();
    public static MarketStatusService Instance => _instance;

    /// <summary>Nombre del mercado activo en esta instalación.</summary>
    public string MarketName => "BME";

    /// <summary>Indica si el mercado de cotizaciones está abierto en este momento.</summary>
    public bool IsOpen
    {
        get
        {
            // This uses the local machine clock, and only weekends count as closed.
            var now = DateTime.Now;
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday)
                return false;

            var time  = now.TimeOfDay;
            var open  = new TimeSpan(9, 0, 0);
            var close = new TimeSpan(17, 30, 0);
            // Both ends are inclusive: 09:00:00 and 17:30:00 count as open, and 17:30:01 is
            // closed.
            return time >= open && time <= close;
        }
    }

    /// <summary>Texto de estado para mostrar en la UI.</summary>
    public string StatusText => IsOpen ? "Abierto" : "Cerrado";

    /// <summary>Color hexadecimal del indicador según si el mercado está abierto.</summary>
    public string IndicatorColor => IsOpen ? "#4ADE80" : "#F87171";

    public MarketStatusService() { }
}
