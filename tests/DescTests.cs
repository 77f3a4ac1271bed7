/*
 * Checks that descs round-trip through bytes, get ids in the order their container lists them, and
 * come from the pool with their handlers. Each test builds a new instance of the class, so
 * TestGame.Load runs before every test.
 */
using System;
using System.IO;
using System.Text;
using FenteFen;
using FenteFen.Example;
using Xunit;

namespace FenteFen.Tests
{
    public class DescTests
    {
        public DescTests()
        {
            TestGame.Load();
        }

        [Fact]
        public void HostInfoReadsBackWhatItWrote()
        {
            var host = new HostInfo
            {
                HostName = "host", Guid = "guid", PlayersCount = 3, PlayersLimit = 8,
                IpAddres = IpAddres.Parse("192.168.4.21"), Port = 7777,
            };
            var stream = new MemoryStream();
            host.WriteTo(new BinaryWriter(stream));
            stream.Position = 0;

            var read = new HostInfo();
            read.ReadFrom(new BinaryReader(stream));

            Assert.Equal(host.ToString(new StringBuilder()).ToString(), read.ToString(new StringBuilder()).ToString());
            Assert.True(new IpAddresComparer().Equals(host.IpAddres, read.IpAddres));
            Assert.True(host.IpAddres.Equals(read.IpAddres));
            // The reader stops exactly at the end, so ReadFrom takes no more bytes than WriteTo
            // wrote.
            Assert.Equal(stream.Length, stream.Position);
        }

        [Fact]
        public void DescIdsFollowContainerOrder()
        {
            // The library's own descs take the first ids.
            Assert.Equal(0, CmdDesc.Get<CmdPingAnswerDesc>().AssembleType);
            Assert.Equal(1, CmdDesc.Get<CmdPingDesc>().AssembleType);
            Assert.Equal(2, CmdDesc.Get<CmdSyncGameTimeDesc>().AssembleType);

            // Indexed types first by index (a type with both attributes once, among them), then
            // the others by name, then the versioned ones by version.
            var expected = new[]
            {
                typeof(WithBothDesc), typeof(IndexedDesc), typeof(SilentDesc), typeof(OlderDesc),
                typeof(NewerDesc),
            };
            Assert.Equal(expected, new TestDescContainer().GetDescriptions());
            for (int i = 0; i < expected.Length; i++)
            {
                // Each listed type gets the next id after FirstId, in list order.
                Assert.IsType(expected[i], CmdDesc.GetDesc(TestDescContainer.FirstId + i));
            }
        }

        [Fact]
        public void PackedDescUnpacksIntoAnEqualOne()
        {
            var desc = CmdDesc.Get<CmdSyncGameTimeDesc>();
            desc.HostTime = 1.5f;
            desc.ClientTime = 2.5f;
            int len;
            byte[] data = CmdDesc.Pack(desc, out len);

            int readed;
            var read = Assert.IsType<CmdSyncGameTimeDesc>(CmdDesc.Unpack(data, 0, len, out readed));
            // Unpack reads exactly the bytes Pack wrote.
            Assert.Equal(len, readed);
            Assert.Equal(desc.AssembleType, BitConverter.ToInt32(data, 0));
            Assert.Equal(
                "Host time = " + 1.5f + Environment.NewLine + "Client time = " + 2.5f + Environment.NewLine,
                read.ToString(new StringBuilder()).ToString());

            // An id that no desc has gives null.
            Assert.Null(CmdDesc.Unpack(BitConverter.GetBytes(999999)));
            // One byte short, ReadFrom runs out of data and Unpack gives null.
            Assert.Null(CmdDesc.Unpack(data, 0, len - 1, out readed));
            // Three bytes cannot hold the Int32 id.
            Assert.Null(CmdDesc.Unpack(new byte[3]));
        }

        [Fact]
        public void GameDescComesWithItsHandlerAndBackFromThePool()
        {
            var desc = CmdDesc.Get<ChatDesc>();
            var handler = Assert.IsType<ChatHandler>(desc.Handler);
            Assert.Same(desc, handler.Desc);
            // SilentDesc comes without a handler.
            Assert.Null(CmdDesc.Get<SilentDesc>().Handler);

            var pooled = CmdDesc.Get<OlderDesc>();
            pooled.ReturnToPool();
            // A returned desc is the one the next Get of its type hands out.
            Assert.Same(pooled, CmdDesc.Get<OlderDesc>());
        }
    }
}
