/*
 * Keeps named material presets as one JSON array in a file. Load checks the file's size, entry
 * count, validity and case-insensitive name uniqueness, and returns the presets sorted by name.
 * Save and Remove both go through Update, which holds an exclusive lock file, reloads the current
 * list, applies the edit, then writes a temporary file and moves it over the catalog. Readers
 * therefore see either the old file or the new one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BribeTor;
/// <summary>Stores named material setting presets in a JSON file.</summary>
internal sealed class MaterialPresetCatalog
{
    /// <summary>
    /// Enums are written as their names rather than numbers, so the file stays readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// Checked when loading and when adding, but not when replacing, because a replacement keeps
    /// the count unchanged.
    /// </summary>
    private const int MaxPresets = 1000;
    private readonly string path;

    /// <summary>Creates an isolated catalog.</summary>
    public MaterialPresetCatalog(string path) => this.path = path;

    /// <summary>Opens the local application catalog for the current Windows user.</summary>
    public static MaterialPresetCatalog ForCurrentUser(bool fibreProfile = false) => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Rendalin Studio",
        fibreProfile ? "fibre-material-presets.json" : "material-presets.json"));

    /// <summary>Reads every catalogued setting set, returning an empty list before the first save.</summary>
    public List<MaterialPreset> Load()
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            // A file larger than 1 MiB (1,048,576 bytes) is rejected before any parsing.
            if (stream.Length > 1024 * 1024)
                throw new InvalidDataException("The material preset file is too large.");
            List<MaterialPreset>? result = JsonSerializer.Deserialize<List<MaterialPreset>>(stream, JsonOptions);
            // Rejects the whole file for a null document, more than 1000 entries, any null or
            // invalid entry, or names that differ only in case, such as "Steel" and "steel".
            if (result == null || result.Count > MaxPresets || result.Any(preset => preset == null || !preset.IsValid) ||
                result.Select(preset => preset.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != result.Count)
                throw new InvalidDataException("The material preset file contains invalid settings.");
            return result.OrderBy(preset => preset.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (FileNotFoundException) { return new(); }
        catch (DirectoryNotFoundException) { return new(); }
    }

    /// <summary>Adds one named setting set, optionally replacing an existing one.</summary>
    public void Save(MaterialPreset preset, bool replace)
    {
        // The timestamp is taken when Save is called, before the lock is acquired.
        preset = preset with { UpdatedAt = DateTimeOffset.Now };
        Update(presets =>
        {
            // Validating inside the edit means an invalid preset throws while the lock is held and
            // before anything is written, so the file stays unchanged.
            if (!preset.IsValid) throw new InvalidDataException("Enter a name of up to 80 characters and valid layer settings.");
            int index = presets.FindIndex(existing => StringComparer.OrdinalIgnoreCase.Equals(existing.Name, preset.Name));
            if (index < 0)
            {
                if (presets.Count >= MaxPresets) throw new InvalidOperationException($"The catalog can hold up to {MaxPresets} material presets.");
                presets.Add(preset);
            }
            else if (replace) presets[index] = preset;
            else throw new InvalidOperationException($"A preset named {preset.Name} already exists.");
        });
    }

    /// <summary>Deletes every preset with the specified name.</summary>
    public void Remove(string name) => Update(presets => presets.RemoveAll(preset =>
        StringComparer.OrdinalIgnoreCase.Equals(preset.Name, name)));

    /// <summary>
    /// The lock file is opened with FileShare.None, so a concurrent Update from another process
    /// fails with an IOException instead of waiting.
    /// </summary>
    private void Update(Action<List<MaterialPreset>> edit)
    {
        // Assumes path includes a directory part.
        string directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        using FileStream mutex = new(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Reloading under the lock applies the edit to the latest saved list; if the existing file
        // is invalid, Load throws and nothing is written.
        List<MaterialPreset> presets = Load();
        edit(presets);
        // The temporary file sits in the catalog's own directory, so the move stays within one
        // volume.
        string temporary = Path.Combine(directory, $"material-presets-{Guid.NewGuid():N}.tmp");
        // If serialization or the move fails, the temporary file is deleted; after a successful
        // move it no longer exists.
        try
        {
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, presets, JsonOptions);
                // Content reaches the disk before the move replaces the catalog.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
