namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

public class EntityValues
{
    private EntityValues(IReadOnlyDictionary<string, object> values)
    {
        Values = values;
    }

    public IReadOnlyDictionary<string, object> Values { get; }

    /// <summary>
    /// Keeps the pairs whose value is not null. When a key comes more than once, the last pair
    /// wins.
    /// </summary>
    public static EntityValues CreateNonNullValues(params KeyValuePair<string, object>[] values)
    {
        var nonNull = new Dictionary<string, object>();
        foreach (var (key, value) in values)
        {
            if (value != null)
            {
                nonNull[key] = value;
            }
        }
        return new EntityValues(nonNull);
    }
}
