using CYSAREN.Domain.Enums;

namespace CYSAREN.Services.ImportServices;

/// <summary>
/// Perfil de mapeo de importación CSV: qué campo corresponde a cada columna (por su cabecera),
/// el formato de fecha y el separador decimal del fichero.
/// </summary>
public sealed class ImportColumnMapping
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Keys are CSV header texts matched case-sensitively with the default string comparer. Headers
    /// that are not listed here are skipped.
    /// </summary>
    public Dictionary<string, ImportField> ColumnMap { get; set; } = new();

    public string DateFormat { get; set; } = "dd/MM/yyyy";

    public string DecimalSeparator { get; set; } = ",";
}
