/*
 * Checks the reliable record's byte layout and rising ids, TransferClientConfig's address and port
 * checks, its CacheId and local endpoint, and when a multiple-targets config uses several targets;
 * no test needs a network peer.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Xunit;

namespace brirelio.DataTransfer.Client.Tests
{
    public class MessageAndConfigTests
    {
        [Fact]
        public void ReliableMessageDatagramHoldsIdTimeAndText()
        {
            // Five characters but 9 UTF-8 bytes, so the text slice below, measured in bytes, is
            // really tested.
            var msg = new ReliableMessage("温度=21");
            // TIME_TEMPLATE has 23 characters, so the id fills bytes 0..7, the time 8..30 and the
            // text starts at byte 31.
            var timeLength = ReliableMessage.TIME_TEMPLATE.Length;

            Assert.Equal(msg.Id, BitConverter.ToInt64(msg.Datagram, 0));
            // Compared as text because the datagram keeps only milliseconds while Time holds finer
            // ticks from DateTime.Now.
            Assert.Equal(msg.Time.ToString(ReliableMessage.TIME_TEMPLATE), ReliableMessage.ToDateTime(Encoding.UTF8.GetString(msg.Datagram, 8, timeLength)).ToString(ReliableMessage.TIME_TEMPLATE));
            Assert.Equal("温度=21", Encoding.UTF8.GetString(msg.Datagram, 8 + timeLength, msg.Datagram.Length - 8 - timeLength));
            // Larger even within one clock tick, since each id is the larger of the ticks and the
            // last id plus one.
            Assert.True(new ReliableMessage("next").Id > msg.Id);
        }

        [Fact]
        public void ConfigRejectsBadAddressAndPort()
        {
            Assert.Throws<ArgumentException>(() => new TransferClientConfig("127.0.0.256"));
            Assert.Throws<ArgumentException>(() => new TransferClientConfig("127.0.0.1", 12345, "127.0.1"));
            Assert.Throws<ArgumentOutOfRangeException>(() => new TransferClientConfig("127.0.0.1", 65536));
            Assert.Throws<ArgumentOutOfRangeException>(() => new TransferClientConfig("127.0.0.1", 12345, null, -1));

            var config = new TransferClientConfig("127.0.0.1");
            // The setters check too, rejecting even a host name, and failed assignments must keep
            // the earlier values.
            Assert.Throws<ArgumentException>(() => config.RemoteIP = "localhost");
            Assert.Throws<ArgumentException>(() => config.LocalIP = "1.2.3.4.5");
            Assert.Throws<ArgumentOutOfRangeException>(() => config.RemotePort = -1);
            Assert.Throws<ArgumentOutOfRangeException>(() => config.LocalPort = 70000);
            Assert.Equal("127.0.0.1", config.RemoteIP);
            Assert.Null(config.LocalIP);
        }

        [Fact]
        public void ConfigKeepsCacheIdThroughJsonAndBindsLocallyOnlyWithLocalIP()
        {
            var config = new TransferClientConfig("127.0.0.1", 12345, null, 4000);
            // The CacheId survives a JSON round trip, while a separately built config gets another
            // one.
            var reloaded = JsonConvert.DeserializeObject<TransferClientConfig>(JsonConvert.SerializeObject(config));

            Assert.Equal(config.CacheId, reloaded.CacheId);
            Assert.NotEqual(new TransferClientConfig("127.0.0.1").CacheId, config.CacheId);
            // No local endpoint without LocalIP, though a local port of 4000 was given.
            Assert.Null(config.CreateLocalEndPoint());
            config.LocalIP = "127.0.0.1";
            Assert.Equal("127.0.0.1:4000", config.CreateLocalEndPoint().ToString());
        }

        [Fact]
        public void UseMultipleConfigNeedsMoreThanOneEnabledConfig()
        {
            TransferClientConfigWithEnablity target(bool enabled) => new TransferClientConfigWithEnablity(new TransferClientConfig("127.0.0.1"), enabled);

            Assert.False(new MultipleTargetsTransferClientConfig().UseMultipleConfig);
            Assert.False(new MultipleTargetsTransferClientConfig(new[] { target(true), target(false) }).UseMultipleConfig);
            Assert.True(new MultipleTargetsTransferClientConfig(new[] { target(true), target(false), target(true) }).UseMultipleConfig);
        }
    }
}
