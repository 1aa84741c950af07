/*
 * Categories for manually entered foreign assets: accounts or real estate.
 */
namespace CYSAREN.Domain.Enums;

public enum ForeignAssetCategory
{
    Account,
    RealEstate
}
