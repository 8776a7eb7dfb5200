/*
 * Handler signature for events that report a detected ShoutBox endpoint.
 */
namespace NProtocol.ShoutBoxDiscoveryProtocol
{
    public delegate void ShoutBoxEndPointDetectedEventHandler(object sender, ShoutBoxEndPointInfoEventArgs e);
}
