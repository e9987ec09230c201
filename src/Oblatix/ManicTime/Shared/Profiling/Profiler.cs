using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Measures a task from <see cref="Task"/> until disposed and writes its name, data and elapsed time
/// to the debug output.
/// </summary>
public sealed class Profiler : IDisposable
{
    private readonly string _name;
    private readonly object? _data;
    private readonly long _started = Stopwatch.GetTimestamp();

    private Profiler(string name, object? data)
    {
        _name = name;
        _data = data;
    }

    public static Profiler Task(string name, object? data = null) => new(name, data);

    public void Dispose()
    {
        Debug.WriteLine($"{_name}{(_data == null ? "" : $" ({_data})")}: {Stopwatch.GetElapsedTime(_started).TotalMilliseconds:0.#} ms");
    }
}
