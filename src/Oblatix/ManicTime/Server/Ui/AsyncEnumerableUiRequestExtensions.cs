/*
 * Writes each item of an async sequence to a stream as newline-delimited JSON, one compact JSON
 * value per line, flushing after each line so a reader gets items as they are produced.
 */
using Oblatix.ManicTime.Shared.Ui;
using System.Text.Json;

namespace Oblatix.ManicTime.Server.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
    private static readonly byte[] NewLine = "\n"u8.ToArray();

    public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
    {
        await using var enumerator = items.WithCancellation(cancellationToken).GetAsyncEnumerator();
        while (await enumerator.MoveNextAsync())
        {
            var item = enumerator.Current;
            // Serializing one item is not cancellable; the token takes effect between items,
            // through enumeration, write and flush.
            await JsonSerializer.SerializeAsync(stream, item, UiRequestJsonOptions.DefaultNotIndented, CancellationToken.None);
            await stream.WriteAsync(NewLine, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
    }
}
