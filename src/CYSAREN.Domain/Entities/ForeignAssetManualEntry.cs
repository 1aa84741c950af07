/*
 * One manually entered foreign holding, an account or real estate, with its value in euros.
 */
using CYSAREN.Domain.Enums;

namespace CYSAREN.Domain.Entities;

public sealed class ForeignAssetManualEntry
{
    public ForeignAssetCategory Category { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public decimal ValueEur { get; set; }
}
