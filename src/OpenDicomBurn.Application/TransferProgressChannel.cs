/*
 * Holds one unbounded progress channel, so writes never wait for a reader to catch up.
 */
using System.Threading.Channels;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Application;

public sealed class TransferProgressChannel
{
    public Channel<TransferProgress> Channel { get; }
        = System.Threading.Channels.Channel.CreateUnbounded<TransferProgress>();
}
