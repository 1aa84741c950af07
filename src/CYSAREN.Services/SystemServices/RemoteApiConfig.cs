using System;

namespace CYSAREN.Services.SystemServices;

/// <summary>URL del backend remoto (TS). Lee la var de entorno CYSAREN_WEB_API_URL; si no, usa la URL por defecto.</summary>
public static class RemoteApiConfig
{
    /// <summary>URL por defecto del backend.</summary>
    private const string DefaultUrl = "https://remote-api.example";

    /// <summary>URL base del servidor remoto. Lee primero la variable de entorno
    /// CYSAREN_WEB_API_URL; si no está definida, usa la URL por defecto.
    /// Ejemplo: variable de entorno "http://localhost:5000" para apuntar a dev local.</summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable("CYSAREN_WEB_API_URL") is { } env && !string.IsNullOrWhiteSpace(env)
            ? env.TrimEnd('/')
            : DefaultUrl;
}
