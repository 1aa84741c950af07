using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.AssetServices;

/// <summary>Proveedor de búsqueda de activos por texto (ticker, nombre o ISIN).</summary>
public interface IAssetSearchProvider
{
    /// <summary>
    /// Used as the de-duplication key in AssetSearchManager.Register.
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Higher values are tried first.
    /// </summary>
    int Priority { get; }
    bool IsEnabled { get; }

    Task<bool> IsAvailableAsync();
    Task<List<AssetSearchResult>> SearchAsync(string text);
}
