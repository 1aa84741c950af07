using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.ImportServices;

/// <summary>
/// Resultado de la conversión de una fila CSV a Transacción.
///
/// Guarda el número de fila, la Transacción construida cuando todo
/// ha ido bien, y el mensaje de error en caso contrario.
/// </summary>
public sealed class ImportRowResult
{
    public int RowNumber { get; set; }
    /// <summary>
    /// Stays null when conversion fails. A row counts as valid only when this is set and Error is
    /// null.
    /// </summary>
    public Transaction? Transaction { get; set; }

    /// <summary>
    /// Mensaje de error de la fila que ha generado problemas.
    /// </summary>
    public string? Error { get; set; }

    /// <summary>
    /// Devuelve true solo si la fila no tiene error y la
    /// Transacción no es nula.
    /// </summary>
    public bool IsValid => Error == null && Transaction != null;
}
