namespace CYSAREN.Services.AiServices;

/// <summary>Un resultado de la búsqueda web de Tavily.</summary>
public sealed class TavilySearchResult
{
    /// <summary>
    /// Never null: a field Tavily leaves out is stored as an empty string.
    /// </summary>
    public string Title { get; init; } = "";
    public string Url { get; init; } = "";
    public string Content { get; init; } = "";
    /// <summary>Fecha de publicación tal como la da Tavily (solo en búsquedas de noticias), o null.</summary>
    public string? PublishedDate { get; init; }
}
