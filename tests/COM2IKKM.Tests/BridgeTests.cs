/*
 * Run the bridge end to end over TCP. Each test starts an IKKMStandIn and a Bridge and drives the
 * POS link through bridge.Pos with ENQ, ACK, NAK and framed commands. It then checks what reached
 * IKKMStandIn through Requests and Printed, the JSON files and logs the bridge writes, and the
 * answers and registers the bridge returns. In each nested using pair the bridge is disposed
 * before the IKKMStandIn.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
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
                // Starting the bridge alone must write the state file and send exactly one info
                // request and one shift-report request; an ENQ with nothing pending then gets NAK.
                Assert.True(File.Exists(Bridge.FilePath("ShtrihState.json")));
                Assert.Single(ikkm.Requests("apicheck/getInfo"));
                Assert.Single(ikkm.Requests("dump/table/shifts/0/report"));
                bridge.Pos.Write(PosLink.ENQ);
                Assert.Equal(PosLink.NAK, bridge.Pos.ReadByte());

                // The state file is deleted first, so its reappearance proves that Close writes
                // it, apart from the write seen at start.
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
                // A valid frame gets a full answer; an ENQ before any ACK repeats that same
                // answer, and only after ACK does ENQ fall back to NAK.
                pos.Write(PosLink.Frame(0xFC));
                byte[] answer = pos.ReadAnswer();
                Assert.Equal(new byte[] { 0xFC, 0 }, answer.Take(2));
                pos.Write(PosLink.ENQ);
                Assert.Equal(answer, pos.ReadAnswer());
                pos.Write(PosLink.ACK);
                pos.Write(PosLink.ENQ);
                Assert.Equal(PosLink.NAK, pos.ReadByte());
                // An unknown single byte and a frame whose last byte is flipped are both refused
                // with NAK.
                pos.Write(0x07);
                Assert.Equal(PosLink.NAK, pos.ReadByte());
                byte[] bad = PosLink.Frame(0xFC);
                bad[bad.Length - 1] ^= 0xFF;
                pos.Write(bad);
                Assert.Equal(PosLink.NAK, pos.ReadByte());
            }
        }

        [Fact]
        public void StatusFollowsTheIKKM()
        {
            using (new IKKMStandIn())
            using (var bridge = new Bridge())
            {
                // In the 0xFC answer the model name is CP1251 text from byte 8 on; in the 0x11
                // answer byte 15 is the mode and bytes 32-35 hold the serial number read with
                // BitConverter.
                byte[] metrics = bridge.Pos.Command(0xFC);
                Assert.Equal("ШТРИХ-М-ФР-К", PosLink.Cp1251.GetString(metrics, 8, metrics.Length - 8));
                byte[] status = bridge.Pos.Command(0x11);
                Assert.Equal(ShtrihMCommand.ECR_ST_SHIFTCLOSED, status[15]);
                Assert.Equal(23456789u, System.BitConverter.ToUInt32(status, 32));

                // A closed shift with no open date, and info with no serial number
                GB.IKKMCurrentShiftInfo = JObject.Parse("{ \"shiftState\": \"closed\" }");
                // Both loaders get JSON that lacks the fields they usually read and must fall back
                // to shift closed and serial number 0.
                GB.LoadCashRegister();
                Assert.Equal(ShtrihMCommand.ECR_ST_SHIFTCLOSED, ShtrihMCommand.ECRMode);
                GB.IKKMInfo = JObject.Parse("{ \"currentShiftStatus\": \"closed\" }");
                GB.LoadShiftState();
                Assert.Equal(0u, GB.CurrentSerialNumber);
            }
        }

        [Fact]
        public void ReceiptBecomesOneSaleAndUnderpaymentIsError45()
        {
            using (var ikkm = new IKKMStandIn())
            using (var bridge = new Bridge())
            {
                var pos = bridge.Pos;
                // A subtotal with no receipt open fails, and the link goes on
                pos.Ready();
                // With no receipt open, the 0x89 frame is acknowledged and then followed by a bare
                // NAK instead of a framed answer.
                pos.Write(PosLink.Frame(0x89));
                Assert.Equal(PosLink.ACK, pos.ReadByte());
                Assert.Equal(PosLink.NAK, pos.ReadByte());
                pos.OpenCheck(0);
                pos.Line(0x80, 1000, 100, "Хлеб");
                // A 1500 pause between two lines must not split the receipt: one sale request is
                // expected below.
                pos.Pause = 1500;
                pos.Line(0x80, 2000, 50, "Молоко");
                pos.Pause = 0;
                // Quantities 1000 and 2000 at prices 100 and 50 make 100 + 100 = 200, the sale
                // value asserted below; paying 300 still answers error 0.
                Assert.Equal(0, pos.CloseCheck(300)[1]);
                var sale = Assert.Single(ikkm.Requests("api"));
                Assert.Equal("200", (string)sale["sale"]);
                Assert.Equal("300", (string)sale["cash"]);
                Assert.Contains("Молоко", (string)sale["print"]);
                // After one accepted sale the saved WebApiKEY is 1, register 193 holds the 200,
                // and the 0x1B query for 152 returns 1 in bytes 3-4.
                Assert.Equal(1, (int)Bridge.ReadJson("IKKMBridge.json")["WebApiKEY"]);
                Assert.Equal(200, pos.CashRegister(193));
                Assert.Equal(1, System.BitConverter.ToUInt16(pos.Command(0x1B, 152), 3));

                pos.OpenCheck(0);
                pos.Line(0x80, 1000, 100, "Хлеб");
                // Paying 50 against a total of 100 answers 0x45, and Printed then holds a single
                // entry.
                Assert.Equal(0x45, pos.CloseCheck(50)[1]);
                Assert.Single(ikkm.Printed);
            }
        }

        [Fact]
        public void ReceiptKindsReachTheirIKKMCallsAndErrorsMap()
        {
            using (var ikkm = new IKKMStandIn())
            using (var bridge = new Bridge(new { IKKMPrintJSON = true }))
            {
                var pos = bridge.Pos;
                // OpenCheck kinds pair with line commands: 0 with 0x80, 1 with 0x81, 2 with 0x82
                // and 3 with 0x83, and the call order asserted below maps them to sale, buy,
                // saleReturn and buyReturn.
                pos.OpenCheck(1);
                pos.Line(0x81, 1000, 10, "Тара");
                Assert.Equal(0x7B, pos.CloseCheck(10)[1]);     // -15: no cash for a buy
                pos.OpenCheck(0);
                pos.Line(0x80, 1000, 100, "Сок");
                Assert.Equal(0x4D, pos.CloseCheck(0, 150)[1]); // -13: bank over the total
                pos.OpenCheck(0);
                pos.Line(0x80, 1000, 100, "Сок");
                Assert.Equal(0, pos.CloseCheck(100)[1]);
                pos.OpenCheck(2);
                pos.Line(0x82, 1000, 30, "Сок");
                Assert.Equal(0, pos.CloseCheck(30)[1]);
                pos.OpenCheck(3);
                pos.Line(0x83, 1000, 20, "Тара");
                Assert.Equal(0, pos.CloseCheck(20)[1]);

                // All five receipts reach the api, including the two that were refused; each call
                // is named by whichever of the four fields it carries. Three were accepted and
                // WebApiKEY ends at 3, while the 30 sale return shows in register 195.
                var calls = ikkm.Requests("api");
                Assert.Equal(new[] { "buy", "sale", "sale", "saleReturn", "buyReturn" },
                    calls.Select(c => new[] { "sale", "buy", "saleReturn", "buyReturn" }.First(k => c[k] != null)));
                // With IKKMPrintJSON set, itemdata is a JSON array whose first item carries the
                // line's name.
                Assert.Equal("Сок", (string)JArray.Parse((string)calls[2]["itemdata"])[0]["name"]);
                Assert.Equal(3, (int)Bridge.ReadJson("IKKMBridge.json")["WebApiKEY"]);
                Assert.Equal(30, pos.CashRegister(195));
            }
        }

        [Fact]
        public void CancelDropsTheReceipt()
        {
            using (var ikkm = new IKKMStandIn())
            using (var bridge = new Bridge())
            {
                var pos = bridge.Pos;
                pos.OpenCheck(0);
                pos.Line(0x80, 1000, 100, "Хлеб");
                // 0x88 drops the open receipt, and the mode goes back to shift open without any
                // sale call.
                pos.Command(0x88);
                Assert.Equal(ShtrihMCommand.ECR_ST_SHIFTOPEN24NOTPASSED, pos.Command(0x11)[15]);

                pos.OpenCheck(0);
                pos.Line(0x80, 1000, 100, "Кефир");
                // Printing this text while a receipt is open also drops it: its lines go to
                // Printed as plain text and no api call is made.
                pos.PrintString("ЧЕК АННУЛИРОВАН");
                Assert.Contains("Кефир", Assert.Single(ikkm.Printed));
                Assert.Empty(ikkm.Requests("api"));
            }
        }

        [Fact]
        public void TextBetweenHeaderAndTailPrintsAsOneText()
        {
            using (var ikkm = new IKKMStandIn())
            using (var bridge = new Bridge(new
            {
                PRN_NonFiscalDocHeader = "СЛИП\r\nОТЧЕТ",
                PRN_NonFiscalDocTail = "КОНЕЦ",
                PRN_FiscalDocHeader = "КАССОВЫЙ ЧЕК",
                ExceptionWord = "реклама"
            }))
            {
                var pos = bridge.Pos;
                // ОТЧЕТ КАССИРА begins with the header line ОТЧЕТ, so it and the following lines
                // are held until the tail КОНЕЦ and go out as one text joined with CRLF.
                pos.PrintString("ОТЧЕТ КАССИРА");
                pos.PrintString("Итого 5");
                pos.PrintString("КОНЕЦ");
                Assert.Equal("ОТЧЕТ КАССИРА\r\nИтого 5\r\nКОНЕЦ\r\n", Assert.Single(ikkm.Printed));

                // Text printed before a receipt opens is sent on its own as Printed[1] and is not
                // folded into the receipt.
                pos.PrintString("Добро пожаловать");
                pos.PrintString("РЕКЛАМА");
                pos.OpenCheck(0);
                pos.Line(0x80, 1000, 100, "Хлеб");
                pos.CloseCheck(100);
                Assert.Equal("Добро пожаловать\r\n", ikkm.Printed[1]);

                // The fiscal header starts the receipt's print text, and a line containing the
                // exception word in another letter case is left out of it.
                pos.PrintString("КАССОВЫЙ ЧЕК");
                pos.PrintString("Реклама дня");
                pos.Line(0x80, 1000, 100, "Хлеб");
                pos.CloseCheck(100);
                string receipt = (string)ikkm.Requests("api")[1]["print"];
                Assert.StartsWith("КАССОВЫЙ ЧЕК", receipt);
                Assert.DoesNotContain("Реклама", receipt);
                Assert.Equal(4, ikkm.Printed.Count);
            }
        }

        [Fact]
        public void CashInAndOutReachTheIKKMAndItsRegisters()
        {
            using (var ikkm = new IKKMStandIn())
            using (var bridge = new Bridge())
            {
                var pos = bridge.Pos;
                // Amounts are 5-byte numbers. Depositing 1000 and withdrawing 300 leaves 700 in
                // register 241, with 1000 and 300 in registers 242 and 243. Withdrawing 5000
                // against 700 answers 0x7B.
                Assert.Equal(0, pos.Command(0x50, PosLink.Number(1000, 5))[1]);
                Assert.Equal(0, pos.Command(0x51, PosLink.Number(300, 5))[1]);
                Assert.Equal("1000", (string)Assert.Single(ikkm.Requests("apideposit"))["cash"]);
                Assert.Equal("300", (string)Assert.Single(ikkm.Requests("apiwithdraw"))["cash"]);
                Assert.Equal(700, pos.CashRegister(241));
                Assert.Equal(1000, pos.CashRegister(242));
                Assert.Equal(300, pos.CashRegister(243));
                Assert.Equal(0x7B, pos.Command(0x51, PosLink.Number(5000, 5))[1]);
            }
        }

        [Fact]
        public void ReportsPrintAndZClosesTheShift()
        {
            using (var ikkm = new IKKMStandIn())
            using (var bridge = new Bridge())
            {
                var pos = bridge.Pos;
                // A deposit alone opens the shift; 0x40 and 0xA6 each print an X report, and 0x41
                // prints a Z report and closes the shift.
                pos.Command(0x50, PosLink.Number(100, 5));
                Assert.Equal(ShtrihMCommand.ECR_ST_SHIFTOPEN24NOTPASSED, pos.Command(0x11)[15]);
                Assert.Equal(0, pos.Command(0x40)[1]);
                pos.Command(0xA6);
                Assert.Equal(0, pos.Command(0x41)[1]);
                Assert.Equal(new[] { "--x-report--", "--x-report--", "--z-report--" }, ikkm.Printed);
                Assert.Equal(ShtrihMCommand.ECR_ST_SHIFTCLOSED, pos.Command(0x11)[15]);
            }
        }

        [Fact]
        public void AnErrorPageInPlaceOfTheIKKMIsAFailure()
        {
            // An ordinary web server on this machine answers a POST with an HTML error page (501)
            var server = Process.Start(new ProcessStartInfo("python3", "-m http.server 8080 --bind 127.0.0.2") { UseShellExecute = false, RedirectStandardError = true });
            try
            {
                using (new IKKMStandIn())
                using (var bridge = new Bridge())
                {
                    // Waits until the server accepts TCP connections and only then points
                    // IKKMServer at it; an HTML error page in place of JSON must come back as -200
                    // from both calls.
                    Bridge.Until(() => { try { return new TcpClient("127.0.0.2", 8080); } catch (SocketException) { return null; } }, "the web server", 10).Close();
                    GB.Settings.IKKMServer = "127.0.0.2";
                    string json;
                    Assert.Equal(-200, new IKKM().CallWebAPI(new NameValueCollection(), "api", "", out json));
                    Assert.Equal(-200, new IKKM().GetInfoMinimum());
                }
            }
            finally
            {
                // Killed in finally so that the server does not outlive a failing test.
                server.Kill();
            }
        }

        [Fact]
        public void OpenShiftAnswersStatusZero()
        {
            // The answer is the command byte, error code 0 and one more byte set to 1.
            using (new IKKMStandIn())
            using (var bridge = new Bridge())
                Assert.Equal(new byte[] { 0xE0, 0, 1 }, bridge.Pos.Command(0xE0));
        }

        [Fact]
        public void DeviceCommandsReachTheIKKM()
        {
            // With DisableCMDOpenDrawer off, 0x28 reaches IKKMStandIn. The beep arrives as an
            // apicheck request, while cut and drawer appear in Printed in the order they were
            // sent.
            using (var ikkm = new IKKMStandIn())
            using (var bridge = new Bridge(new { DisableCMDOpenDrawer = false }))
            {
                var pos = bridge.Pos;
                pos.Command(0x13);
                pos.Command(0x25, 0);
                pos.Command(0x28, 0);
                Assert.Equal("--beep--", (string)Assert.Single(ikkm.Requests("apicheck"), r => r["beep"] != null)["beep"]);
                Assert.Equal(new[] { "--cut--", "--open-cash--" }, ikkm.Printed);
            }
        }
    }
}
