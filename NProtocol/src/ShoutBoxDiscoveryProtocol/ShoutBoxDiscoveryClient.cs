/*
 * Looks for ShoutBox endpoints by repeatedly sending a discovery request to a multicast group. It
 * raises ShoutBoxEndPointDetected for every discovery response that comes back. The datagram
 * provider is built with a discovery datagram factory and must exist before the timer starts,
 * because the first tick runs immediately. Dispose releases both the provider and the timer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using log4net;

using NProtocol.Transport;
using NProtocol.Transport.Udp;

namespace NProtocol.ShoutBoxDiscoveryProtocol
{
    public class ShoutBoxDiscoveryClient : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event ShoutBoxEndPointDetectedEventHandler ShoutBoxEndPointDetected;

        private IPAddress shoutbox_multicast_group;
        private int shoutbox_multicast_port;
        /// <summary>
        /// Milliseconds between requests, used as the timer period; zero makes the timer send only
        /// the first request.
        /// </summary>
        private int discovery_interval;
        private UdpDatagramProvider udpDatagramProvider;
        private Timer discoveryTimer;
        private bool disposed;

        public ShoutBoxDiscoveryClient(IPAddress shoutbox_multicast_group, int shoutbox_multicast_port, int discovery_interval)
        {
            log.Info("Constructor - Multicast group: " + shoutbox_multicast_group.ToString() + " - Port: " + shoutbox_multicast_port.ToString()
                                             + " - Interval: " + discovery_interval.ToString() + " msec");

            this.shoutbox_multicast_group = shoutbox_multicast_group;
            this.shoutbox_multicast_port = shoutbox_multicast_port;
            this.discovery_interval = discovery_interval;

            udpDatagramProvider = new UdpDatagramProvider(0, shoutbox_multicast_port, new DiscoveryDatagramFactory());
            udpDatagramProvider.DatagramReceived += new DatagramReceivedEventHandler(udpDatagramProvider_DatagramReceived);

            // A due time of 0 sends the first request right away, so the provider and handler
            // above must already be in place.
            discoveryTimer = new Timer(DiscoveryTimerCallback, null, 0, this.discovery_interval);
        }

        #region IDisposable Members

        public void Dispose()
        {
            log.Debug("Dispose");
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        #endregion

        protected virtual void OnShoutBoxEndPointDetected(ShoutBoxEndPointInfoEventArgs e)
        {
            if (ShoutBoxEndPointDetected != null)
            {
                // Invokes the delegates.
                ShoutBoxEndPointDetected(this, e);
            }
        }
        
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    udpDatagramProvider.Dispose();
                    discoveryTimer.Dispose();
                }
            }
            // Set even when disposing is false, so repeated calls do nothing.
            disposed = true;
        }


        private void DiscoveryTimerCallback(Object state)
        {
            // Exceptions from a send are logged, and the timer fires again on its next period.
            try
            {
                IPEndPoint target = new IPEndPoint(shoutbox_multicast_group, shoutbox_multicast_port);
                udpDatagramProvider.Send(new DiscoveryRequestDatagram(), target);

            }
            catch (Exception e)
            {
                log.Error(e.Message, e);
            }
        }
        
        #region UdpDatagramProvider events

        private void udpDatagramProvider_DatagramReceived(object sender, DatagramReceivedEventArgs e)
        {
            log.Debug("udpDatagramProvider_DatagramReceived");

            // Only discovery responses raise the event, with the responder's address taken from
            // the datagram's sender; other datagrams arriving on the port are ignored.
            if (e.Datagram is DiscoveryResponseDatagram)
            {
                DiscoveryResponseDatagram discoveryResponseDatagram = (DiscoveryResponseDatagram)e.Datagram;
                OnShoutBoxEndPointDetected(new ShoutBoxEndPointInfoEventArgs(((IPEndPoint)discoveryResponseDatagram.Sender).Address, discoveryResponseDatagram));
            }
        }
        #endregion
    }
}
