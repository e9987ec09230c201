namespace Oblatix.ManicTime.Server.Database;

public static class JsonFileStoreExtensions
{
    /// <summary>
    /// A record whose id is 0 is added with the highest stored id + 1 (so the first is 1); any other
    /// replaces the stored record with its id, or is added when none is stored. The saved record is
    /// returned.
    /// </summary>
    public static Task<T> SaveWithIdAsync<T>(this JsonFileStore store, string table, T record, Func<T, int> getId,
        Func<T, int, T> withId, CancellationToken cancellationToken)
    {
        return store.UpdateAsync<T, T>(table, records =>
        {
            if (getId(record) == 0)
            {
                record = withId(record, records.Count == 0 ? 1 : records.Max(getId) + 1);
            }

            records.ReplaceOrAdd(record, r => getId(r) == getId(record));
            return record;
        }, cancellationToken);
    }

    /// <summary>
    /// Replaces the first record that matches, or adds the record when none does.
    /// </summary>
    public static void ReplaceOrAdd<T>(this List<T> records, T record, Predicate<T> match)
    {
        var index = records.FindIndex(match);
        if (index < 0)
        {
            records.Add(record);
        }
        else
        {
            records[index] = record;
        }
    }
}
