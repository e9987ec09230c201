namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

public record ActivityTimeInterval
{
    private ActivityTimeInterval(DateTimeOffset startTime, DateTimeOffset endTime)
    {
        StartTime = startTime;
        EndTime = endTime;
    }

    public DateTimeOffset StartTime { get; }

    public DateTimeOffset EndTime { get; }

    /// <summary>An interval is valid when it ends after it starts; otherwise null.</summary>
    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset startTime, DateTimeOffset endTime)
    {
        return endTime > startTime ? new ActivityTimeInterval(startTime, endTime) : null;
    }

    /// <summary>The entity value "timeInterval" holding this interval.</summary>
    public KeyValuePair<string, object> CreateFieldValue()
    {
        return new KeyValuePair<string, object>("timeInterval", this);
    }
}
