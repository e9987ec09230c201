namespace Oblatix.ManicTime.Shared.Logging;

public static class LoggerExtensions
{
    public static void Error(this ILogger logger, string message) => logger.LogError(message);
}
