namespace JalnoLio.Common.Persistence;

/// <summary>
/// The launcher's local data, kept between runs.
/// </summary>
public interface IDataStore
{
    LocalData Data { get; }

    Task SaveAsync();
}
