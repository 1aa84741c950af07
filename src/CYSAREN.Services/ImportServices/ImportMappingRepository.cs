using System.Text.Json;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.ImportServices;

/// <summary>
/// Repositorio global de perfiles de mapeo de importación CSV.
/// Persiste el conjunto de mapeos en
/// %USERPROFILE%\Documents\CYSAREN Investor Suite\import-mappings.json
/// usando System.Text.Json.
///
/// Diseño: clase singleton que carga los mapeos al inicializar la
/// instancia y los guarda tras cada mutación.
/// </summary>
public sealed class ImportMappingRepository
{
    // PROPIEDADES PÚBLICAS

    /// <summary>
    /// Colección que mantiene los mapeos cargados. Se
    /// puebla al ser inicializado el singleton y se reescribe entera
    /// tras cada mutación.
    /// </summary>
    public List<ImportColumnMapping> Mappings { get; } = new List<ImportColumnMapping>();

    // CONSTRUCTOR / SINGLETON

    private ImportMappingRepository()
    {
        // Load runs during static initialization, so FileName must stay declared above _instance.
        // Static initializers run in textual order, and Load needs the path.
        Load();
    }

    /// <summary>
    /// Instancia singleton del repositorio.
    /// </summary>
    public static ImportMappingRepository Instance => _instance;

    // MÉTODOS PÚBLICOS

    /// <summary>
    /// Vuelca la colección actual de mapeos al fichero JSON, indentado
    /// para poder revisarlo manualmente. Crea la carpeta si no existe.
    /// </summary>
    public void Save()
    {
        // The whole list is written each time, and File.WriteAllText replaces any previous file
        // content.
        string json = JsonSerializer.Serialize(Mappings, _jsonOptions);
        string? directory = Path.GetDirectoryName(FileName);

        // GetDirectoryName can return null or empty for a root or bare path, so the folder is only
        // created when one exists.
        if (string.IsNullOrEmpty(directory) == false)
            Directory.CreateDirectory(directory);

        File.WriteAllText(FileName, json);
    }

    /// <summary>
    /// Inserta un mapeo en la colección. Si ya existe un mapeo con el
    /// mismo Id se sustituye por el nuevo, en lugar de duplicarlo.
    /// Posteriormente persiste el estado resultante.
    /// </summary>
    public void AddOrUpdate(ImportColumnMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);

        // Mappings are matched by Id only. If the file held duplicate Ids, only the first match is
        // replaced.
        ImportColumnMapping? existingMapping = Mappings
            .FirstOrDefault(m => m.Id == mapping.Id);

        if (existingMapping != null)
        {
            Mappings.Remove(existingMapping);
        }

        // An updated mapping moves to the end of the list, so list order is not stable across
        // updates.
        Mappings.Add(mapping);

        Save();
    }

    /// <summary>
    /// Elimina el mapeo identificado por el Id indicado y persiste el
    /// resultado. Si el perfil no se encuentra no emite excepción.
    /// </summary>
    public void Remove(Guid id)
    {
        ImportColumnMapping? existingMapping = Mappings
            .FirstOrDefault(m => m.Id == id);

        // An unknown Id returns before Save, so nothing is written.
        if (existingMapping == null)
            return;

        Mappings.Remove(existingMapping);

        Save();
    }

    // MÉTODOS PRIVADOS

    /// <summary>
    /// Rellena la colección con los datos leídos desde el JSON
    /// existente. Si el fichero no existe la colección queda vacía.
    /// </summary>
    private void Load()
    {
        // The list is cleared first, so after a reload it holds only what the file contains.
        Mappings.Clear();

        if (File.Exists(FileName) == false)
            return;

        string json = File.ReadAllText(FileName);
        List<ImportColumnMapping>? loadedMappings;

        try
        {
            // Only JsonException is caught. IO errors from ReadAllText propagate to the caller.
            loadedMappings = JsonSerializer.Deserialize<List<ImportColumnMapping>>(json, _jsonOptions);
        }
        catch (JsonException)
        {
            // Fichero corrupto o truncado: la colección queda vacía.
            return;
        }

        // A JSON "null" document deserializes to null and leaves the list empty.
        if (loadedMappings != null)
            Mappings.AddRange(loadedMappings);
    }

    // CAMPOS ESTÁTICOS

    /// <summary>
    /// Ruta completa del JSON de persistencia.
    /// </summary>
    private static readonly string FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CYSAREN Investor Suite", "import-mappings.json");

    /// <summary>
    /// Instancia singleton del repositorio. Se inicializa en el
    /// inicializador estático (sin Lazy) por la sencillez del estado
    /// compartido.
    /// </summary>
    private static readonly ImportMappingRepository _instance = new ImportMappingRepository();

    /// <summary>
    /// Opciones reutilizables del serializador JSON. Se centralizan
    /// aquí para compartir la misma configuración entre Save y Load.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { WriteIndented = true };
}
