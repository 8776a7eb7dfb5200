/*
 * Round-trips the start, end and volume control messages through Encode and the factory, and
 * checks the volume message's exact four bytes. It then feeds the factory five malformed arrays,
 * each of which must throw ShoutBoxControlProtocolException.
 */
using NProtocol.ShoutBoxControlProtocol;
using Xunit;

namespace ShoutBox.Tests
{
    public class ControlMessageTests
    {
        private readonly ShoutBoxControlMessageFactory factory = new ShoutBoxControlMessageFactory();

        [Fact]
        public void Messages_ComeBackThroughTheFactoryWithTheirValues()
        {
            Assert.IsType<StartOfShoutMessage>(this.factory.CreateDatagram(new StartOfShoutMessage().Encode()));
            Assert.IsType<EndOfShoutMessage>(this.factory.CreateDatagram(new EndOfShoutMessage().Encode()));

            VolumeMessage volume = new VolumeMessage();
            volume.Volume = 40000;
            byte[] bytes = volume.Encode();

            // 40000 is 0x9C40, so the volume sits in the middle two bytes, high byte first.
            Assert.Equal(new byte[] { 0x13, 0x9C, 0x40, 0x00 }, bytes);
            Assert.Equal(40000, ((VolumeMessage)this.factory.CreateDatagram(bytes)).Volume);
        }

        [Theory]
        [InlineData(new byte[] { 0x21, 0, 0, 0 })]
        [InlineData(new byte[] { 0x14, 0, 0, 0 })]
        [InlineData(new byte[] { 0x11, 0, 0 })]
        [InlineData(new byte[] { 0x12, 0, 0, 0, 0 })]
        [InlineData(new byte[] { 0x13, 0, 0 })]
        public void Factory_RefusesAWrongVersionTypeOrLength(byte[] bytes)
        {
            Assert.Throws<ShoutBoxControlProtocolException>(() => this.factory.CreateDatagram(bytes));
        }
    }
}
