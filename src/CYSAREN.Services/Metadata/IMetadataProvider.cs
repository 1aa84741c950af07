/*
 * Declares a metadata source with name, priority, enabled flag, availability check and nullable
 * per-ticker lookup.
 */
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.Metadata;

public interface IMetadataProvider
{
    string Name { get; }
    int Priority { get; }
    bool IsEnabled { get; }

    Task<bool> IsAvailableAsync();
    Task<AssetMetadata?> GetMetadataAsync(string ticker);
}
