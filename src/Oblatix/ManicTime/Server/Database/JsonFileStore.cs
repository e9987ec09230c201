using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Server.Database;

/// <summary>
/// Keeps each table of records as one JSON file under &lt;data folder&gt;/Database/; every read and
/// write of a file runs under that file's lock, so a change is never lost to a concurrent one.
/// </summary>
public class JsonFileStore(IConfiguration configuration)
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public async Task<List<T>> ReadAsync<T>(string table, CancellationToken cancellationToken = default)
    {
        return await RunAsync<T, List<T>>(table, records => records, false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands the table to <paramref name="change"/>, which may edit the list in place, and writes it
    /// back afterwards.
    /// </summary>
    public Task<TResult> UpdateAsync<T, TResult>(string table, Func<List<T>, TResult> change, CancellationToken cancellationToken = default)
    {
        return RunAsync(table, change, true, cancellationToken);
    }

    private async Task<TResult> RunAsync<T, TResult>(string table, Func<List<T>, TResult> change, bool write, CancellationToken cancellationToken)
    {
        var path = Path.Combine(configuration["DataDir"]!, "Database", table + ".json");
        var fileLock = Locks.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await fileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var records = File.Exists(path)
                ? JsonSerializer.Deserialize<List<T>>(await File.ReadAllTextAsync(path, CancellationToken.None).ConfigureAwait(false), Options)!
                : [];
            var result = change(records);
            if (!write) return result;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(records, Options), CancellationToken.None).ConfigureAwait(false);
            return result;
        }
        finally
        {
            fileLock.Release();
        }
    }
}
