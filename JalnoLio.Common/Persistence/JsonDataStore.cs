using System.Text.Json;

namespace JalnoLio.Common.Persistence;

/// <summary>
/// Keeps the local data in a JSON file, read back at construction when present.
/// </summary>
public class JsonDataStore : IDataStore
{
    private readonly string _filePath;

    public JsonDataStore(string filePath)
    {
        _filePath = filePath;
        Data = File.Exists(filePath)
            ? JsonSerializer.Deserialize<LocalData>(File.ReadAllText(filePath)) ?? new LocalData()
            : new LocalData();
    }

    public LocalData Data { get; }

    public async Task SaveAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
        await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(Data));
    }
}
