/*
 * Wraps a channel writer so producers can post progress records and close the channel, optionally
 * passing an error on to readers.
 */
using System.Threading.Channels;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Application;

public sealed class TransferProgressWriter
    (ChannelWriter<TransferProgress> writer)
{
    public Task WriteAsync(TransferProgress progress, CancellationToken cancellationToken)
    {
        return writer.WriteAsync(progress, cancellationToken).AsTask();
    }

    /// <summary>
    /// After this call, further WriteAsync calls fail because the channel is closed.
    /// </summary>
    public void Complete(Exception? exception = null)
    {
        writer.Complete(exception);
    }
}
