/*
 * Runs a ShoutBoxEndPoint with a recording speaker and hosts a ShoutBoxEndPointController for it
 * over net.tcp on loopback. A duplex client subscribes, and its callbacks are queued as strings.
 * The test adds and removes a session member and calls ShutDown, expecting one callback per step
 * within five seconds. It also starts a shout through the proxy and expects the start-of-shout
 * message at an RTCP listener on the member's port. The host and the client factory both get their
 * serializers patched by KnowSessionMembers before they open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using NProtocol;
using NProtocol.Rtp.Rtcp;
using NProtocol.Rtp.Stack;
using NProtocol.ShoutBoxControlProtocol;
using NProtocol.Transport;
using ShoutBox.Core;
using ShoutBox.Service;
using Xunit;

namespace ShoutBox.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void Controller_ForwardsMembersAndShoutsAndShutDown()
        {
            Client client = new Client();
            BlockingCollection<IDatagram> received = new BlockingCollection<IDatagram>();
            // The endpoint, the member's RTCP listener and the service host use fixed ports 41321
            // to 41323, which must be free on the machine.
            using (ShoutBoxEndPoint endPoint = new ShoutBoxEndPoint(41321, IPAddress.Parse("239.255.255.248"), 60000, new RecordingSpeaker()))
            using (RtcpDatagramProvider memberRtcp = new RtcpDatagramProvider(41322))
            {
                endPoint.StartNetworkServices();
                memberRtcp.DatagramReceived += (s, e) => received.Add(e.Datagram);
                ShoutBoxEndPointController controller = new ShoutBoxEndPointController(endPoint);
                ServiceHost host = new ServiceHost(controller, new Uri("net.tcp://127.0.0.1:41323"));
                // KnowSessionMembers must run before Open, while the endpoint description can
                // still be changed.
                KnowSessionMembers(host.AddServiceEndpoint(typeof(IShoutBoxEndPointController), new NetTcpBinding(SecurityMode.None), "ShoutBoxEndPointController"));
                host.Open();
                try
                {
                    DuplexChannelFactory<IShoutBoxEndPointController> factory = new DuplexChannelFactory<IShoutBoxEndPointController>(
                        client, new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://127.0.0.1:41323/ShoutBoxEndPointController"));
                    KnowSessionMembers(factory.Endpoint);
                    IShoutBoxEndPointController proxy = factory.CreateChannel();
                    proxy.Subscribe();

                    RtpSessionMember member = new RtpSessionMember(IPAddress.Parse("127.0.0.1"), 41322);
                    member.Name = "Kitchen";
                    endPoint.SessionMembers.Add(member);
                    // Adding to the endpoint's collection directly must reach the client as
                    // OnSessionMembersAdded with the member's name and id.
                    Assert.Equal("Added Kitchen " + member.Id, Next(client));

                    // The copy shares only the id and has port 1, so the shout reaches port 41322
                    // only if the controller resolves it to the endpoint's own member.
                    RtpSessionMember copy = new RtpSessionMember(IPAddress.Parse("127.0.0.1"), 1);
                    copy.Id = member.Id;
                    proxy.StartShout(copy);
                    IDatagram datagram;
                    Assert.True(received.TryTake(out datagram, 5000), "no start of shout at the member");
                    // The datagram must be an application-defined RTCP packet whose Data the
                    // control factory parses as a start of shout.
                    Assert.IsType<StartOfShoutMessage>(new ShoutBoxControlMessageFactory().CreateDatagram(((ApplicationDefinedRtcpPacket)datagram).Data));

                    endPoint.SessionMembers.Remove(member);
                    Assert.Equal("Removed Kitchen " + member.Id, Next(client));

                    // ShutDown is called on the controller object, not through the proxy, and must
                    // still reach the subscribed client.
                    controller.ShutDown();
                    Assert.Equal("ShutDown", Next(client));
                }
                finally
                {
                    // Abort closes the host at once, without waiting for the client channel that
                    // is still open.
                    host.Abort();
                }
            }
        }

        /// <summary>
        /// Mono's WCF drops the contract's ServiceKnownType for operations that are not
        /// asynchronous, so the serializers are handed RtpSessionMember here.
        /// </summary>
        private static void KnowSessionMembers(ServiceEndpoint endpoint)
        {
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                // The default behavior is taken out so only the subclass below creates the
                // serializers.
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new SessionMemberSerializerBehavior(operation));
            }
        }

        private static string Next(Client client)
        {
            string call;
            // The default BlockingCollection is first in, first out, so Next returns the oldest
            // callback not yet taken, waiting up to 5000 ms.
            Assert.True(client.Calls.TryTake(out call, 5000), "no callback");
            return call;
        }

        private class SessionMemberSerializerBehavior : DataContractSerializerOperationBehavior
        {
            public SessionMemberSerializerBehavior(OperationDescription operation)
                : base(operation)
            {
            }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                // The known types are copied into a new list with RtpSessionMember added, leaving
                // the caller's list as it was.
                return base.CreateSerializer(type, name, ns, new List<Type>(knownTypes) { typeof(RtpSessionMember) });
            }
        }

        /// <summary>
        /// Multiple concurrency and no synchronization context let WCF run callbacks on its own
        /// threads while the test thread blocks in Next.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        public class Client : IShoutBoxEndPointControllerCallback
        {
            public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();

            /// <summary>
            /// Property changes and resets are not queued, so they cannot come between the calls
            /// the test reads.
            /// </summary>
            public void OnSessionMemberPropertyChanged(string propertyName, ISessionMember sessionMember)
            {
            }

            public void OnSessionMembersAdded(ISessionMember sessionMember)
            {
                this.Calls.Add("Added " + sessionMember.Name + " " + sessionMember.Id);
            }

            public void OnSessionMembersRemoved(ISessionMember sessionMember)
            {
                this.Calls.Add("Removed " + sessionMember.Name + " " + sessionMember.Id);
            }

            public void OnSessionMembersReset()
            {
            }

            public void OnShutDown()
            {
                this.Calls.Add("ShutDown");
            }
        }
    }
}
