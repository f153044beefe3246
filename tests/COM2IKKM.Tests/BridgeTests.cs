using System.IO;
using System.Linq;
using Xunit;

namespace COM2IKKM.Tests
{
    /// <summary>The bridge's jobs over TCP, from its start, a POS on the listener and the iKKM stand-in behind it.</summary>
    public class BridgeTests
    {
        [Fact]
        public void StartReadsTheIKKMAndStopSavesStateAndSettings()
        {
            using (var ikkm = new IKKMStandIn())
            using (var bridge = new Bridge(new { IKKMLogEnable = true, ShtrihLogEnable = true }))
            {
                Assert.True(File.Exists(Bridge.FilePath("ShtrihState.json")));
                Assert.Single(ikkm.Requests("apicheck/getInfo"));
                Assert.Single(ikkm.Requests("dump/table/shifts/0/report"));
                bridge.Pos.Write(PosLink.ENQ);
                Assert.Equal(PosLink.NAK, bridge.Pos.ReadByte());

                File.Delete(Bridge.FilePath("ShtrihState.json"));
                bridge.Close();
                Assert.True(File.Exists(Bridge.FilePath("ShtrihState.json")));
                var settings = Bridge.ReadJson("IKKMBridge.json");
                Assert.Equal("127.0.0.1", (string)settings["IKKMServer"]);
                Assert.Equal("Неопределено", (string)settings["POSType"]);
                Assert.Contains("REGS [193]=", File.ReadAllText(Bridge.FilePath("IKKM.log")));
                Assert.Contains("POS> ENQ", File.ReadAllText(Bridge.FilePath("ShtrihM.log")));
            }
        }

        [Fact]
        public void LinkAnswersEnqFramesAndUnknownBytes()
        {
            using (new IKKMStandIn())
            using (var bridge = new Bridge())
            {
                var pos = bridge.Pos;
                pos.Write(PosLink.ENQ);
                Assert.Equal(PosLink.NAK, pos.ReadByte());
                pos.Write(PosLink.Frame(0xFC));
                byte[] answer = pos.ReadAnswer();
                Assert.Equal(new byte[] { 0xFC, 0 }, answer.Take(2));
                pos.Write(PosLink.ENQ);
                Assert.Equal(answer, pos.ReadAnswer());
                pos.Write(PosLink.ACK);
                pos.Write(PosLink.ENQ);
                Assert.Equal(PosLink.NAK, pos.ReadByte());
                pos.Write(0x07);
                Assert.Equal(PosLink.NAK, pos.ReadByte());
            }
        }
    }
}
