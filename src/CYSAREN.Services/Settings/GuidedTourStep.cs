namespace CYSAREN.Services.Settings;

/// <summary>
/// Paso del tutorial guiado: clave del texto, ruta y selector en la web, sección y control
/// de escritorio que se resaltan, y el evento que avanza al siguiente paso.
/// </summary>
public sealed record GuidedTourStep(
    string Key,
    string WebRoute,
    string? WebSelector,
    GuidedTourSection Section,
    string? DesktopControlName,
    GuidedTourEvent AdvanceOn);
