/*
 * Writes an async sequence to a stream as newline-delimited JSON, one compact record per item,
 * serialized as the declared type T with the shared UI options.
 */
using System.Text.Json;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
    private static readonly byte[] NewLine = "\n"u8.ToArray();

    public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
    {
        await foreach (var item in items.WithCancellation(cancellationToken))
        {
            await JsonSerializer.SerializeAsync(stream, item, typeof(T), UiRequestJsonOptions.DefaultNotIndented);
            await stream.WriteAsync(NewLine, cancellationToken);
            // Flushing after every record lets the reader see it before the next item is produced.
            await stream.FlushAsync(cancellationToken);
        }
    }
}
