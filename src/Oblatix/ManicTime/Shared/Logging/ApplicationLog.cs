using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Writes to the trace listeners, for code that has no logger.
/// </summary>
public static class ApplicationLog
{
    public static void WriteError(Exception exception) => Trace.TraceError(exception.ToString());

    public static void WriteInfo(string message) => Trace.TraceInformation(message);
}
