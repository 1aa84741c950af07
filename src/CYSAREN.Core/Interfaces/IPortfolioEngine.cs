using CYSAREN.Domain.Entities;

namespace CYSAREN.Core.Interfaces;

/// <summary>
/// Portfolio Engine - orchestrates portfolio position rebuild
/// </summary>
public interface IPortfolioEngine
{
   /// <summary>
   /// Rebuild portfolio positions using PositionBuilder
   /// </summary>
   void Rebuild(Portfolio portfolio);
}
