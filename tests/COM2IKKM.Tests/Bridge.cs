/*
 * Runs the program under test inside the test process and drives it from outside, the way a POS
 * and a register would. Bridge writes a settings file, starts the program's entry point on one
 * shared STA window thread, waits for its main window and connects a PosLink to its listener.
 * PosLink speaks the byte protocol: ENQ until NAK, then a frame, then ACK plus an answer frame
 * that must be acknowledged. StandIn and its subclasses run python3 scripts and read their printed
 * lines as evidence of what the program sent. Tests run one at a time, so the static port counter
 * and the window thread are shared without locks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace COM2IKKM.Tests
{
    /// <summary>
    /// The program started from its own start (Program.Main → MainForm) on a thread of its own, with
    /// IKKMBridge.json made from stubs/IKKMBridge.json and the test's settings.
    /// </summary>
    public sealed class Bridge : IDisposable
    {
        public static readonly string Root = FindRoot();
        public static readonly string Dir = Application.StartupPath;
        /// <summary>
        /// Pre-incremented before each use, so the first Bridge listens on 9101 and every later one
        /// in the same process gets a fresh port.
        /// </summary>
        private static int NextPort = 9100;

        // One window thread for all runs: Mono's WinForms keeps its synchronization context on the first one
        private static readonly BlockingCollection<Action> UIWork = StartUIThread();

        public MainForm Form;
        public PosLink Pos;
        private readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();
        private Exception Failure;

        public Bridge(object aSettings = null, PosLink aPos = null, bool aFresh = true)
        {
            // File.Delete does nothing for a missing file, so a first run and a rerun both start
            // from no saved settings, state or tables; aFresh false keeps what the previous Bridge
            // left.
            if (aFresh)
                foreach (string Name in new[] { "IKKMBridge.json", "ShtrihState.json", "ShtrihTables.json" })
                    File.Delete(FilePath(Name));
            JObject Settings = JObject.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "IKKMBridge.json")));
            // The template's port is always overridden, and aSettings is merged afterwards, so a
            // test can still set its own ListenerPort, which the Connect call below reads back
            // from Settings.
            Settings["ListenerPort"] = ++NextPort;
            if (aSettings != null)
                Settings.Merge(JObject.FromObject(aSettings));
            File.WriteAllText(FilePath("IKKMBridge.json"), Settings.ToString());

            GB.IsRun = true;
            UIWork.Add(() =>
            {
                // The entry point blocks until the program's window closes, so Stopped is only set
                // after Close has ended the run, or after Main threw, in which case Failure holds
                // the exception for Close to assert on.
                try { typeof(MainForm).Assembly.EntryPoint.Invoke(null, null); }
                catch (Exception e) { Failure = e; }
                Stopped.Set();
            });
            // Both waits poll because the window and the listener appear asynchronously on the
            // window thread; each gives up after 60 seconds with a TimeoutException.
            Form = Until(() => Application.OpenForms.OfType<MainForm>().FirstOrDefault(), "the main window");
            Pos = aPos ?? new TcpPos(Until(() => Connect((int)Settings["ListenerPort"]), "the TCP listener"));
        }

        public static string FilePath(string aName)
        {
            return Path.Combine(Dir, aName);
        }

        public static JObject ReadJson(string aName)
        {
            return JObject.Parse(File.ReadAllText(FilePath(aName)));
        }

        public T Control<T>(string aName) where T : Control
        {
            // Searches nested controls too; Single throws unless exactly one control has that
            // name.
            return (T)Form.Controls.Find(aName, true).Single();
        }

        /// <summary>Runs on the window's thread, as the user's input would.</summary>
        public void Ui(Action aAction)
        {
            // Invoke blocks until the action has run on the window thread, so a test sees its
            // effects as soon as Ui returns.
            Form.Invoke(aAction);
        }

        /// <summary>Loads the register tables from a port with the window's port box and button.</summary>
        public void LoadTables(string aPort)
        {
            Ui(() =>
            {
                Control<TextBox>("textBoxKKMPort").Text = aPort;
                Control<Button>("buttonLoadTables").PerformClick();
            });
        }

        public void Close()
        {
            // A null Form marks a Bridge already closed, which makes Close safe to call again from
            // Dispose.
            if (Form == null)
                return;
            try
            {
                // Ready takes any answer the POS has not yet acknowledged, so the program is not
                // left mid-exchange when its window closes; the finally still closes the window if
                // that assertion fails.
                if (Pos != null)
                    Pos.Ready();
            }
            finally
            {
                Ui(() => Form.Close());
            }
            Assert.True(Stopped.Wait(60000), "the program did not stop");
            Form = null;
            // What the end of the program's process would close: the next run opens its own register port
            if (GB.SerialConnector != null)
                GB.SerialConnector.Close();
            // Checked only after the program stopped, so an exception from Main surfaces in the
            // test that started it.
            Assert.Null(Failure);
        }

        public void Dispose()
        {
            Close();
            // Disposed after Close because Close still talks through Pos.
            if (Pos != null)
                Pos.Dispose();
        }

        /// <summary>
        /// Probes every 100 ms: with the default 60 seconds that is about 600 tries; a null result
        /// means not yet, any other value ends the wait.
        /// </summary>
        public static T Until<T>(Func<T> aProbe, string aWhat, int aSeconds = 60) where T : class
        {
            Stopwatch Watch = Stopwatch.StartNew();
            while (Watch.Elapsed.TotalSeconds < aSeconds)
            {
                T Result = aProbe();
                if (Result != null)
                    return Result;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no " + aWhat + " after " + aSeconds + " s");
        }

        private static BlockingCollection<Action> StartUIThread()
        {
            var Work = new BlockingCollection<Action>();
            // Actions run strictly in the order queued; as a background thread it does not keep
            // the test process alive once the tests end.
            var UIThread = new Thread(() => { foreach (Action Run in Work.GetConsumingEnumerable()) Run(); });
            UIThread.IsBackground = true;
            UIThread.SetApartmentState(ApartmentState.STA);
            UIThread.Start();
            return Work;
        }

        private static TcpClient Connect(int aPort)
        {
            // A refused connection is returned as null so Until keeps polling until the listener
            // is up.
            try { return new TcpClient("127.0.0.1", aPort); }
            catch (SocketException) { return null; }
        }

        private static string FindRoot()
        {
            // Walks up parent directories until one contains stubs; TrimEnd matters because
            // GetDirectoryName of a path ending in a slash would only drop the slash and never
            // move up.
            string Dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(Dir, "stubs")))
                Dir = Path.GetDirectoryName(Dir.TrimEnd('/'));
            return Dir;
        }
    }

    /// <summary>A stand-in of stubs/ run by python3, with the lines it printed.</summary>
    public class StandIn : IDisposable
    {
        private readonly Process Server;
        private readonly List<string> Lines = new List<string>();

        protected StandIn(string aScript, string aReady, string aArgs = "")
        {
            // The script path is quoted so a root containing spaces reaches python3 as one
            // argument.
            Server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Bridge.Root, "stubs", aScript) + "\" " + aArgs)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            });
            // Lines arrive on a thread-pool thread, so every access to Lines is under its lock.
            Server.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
            Server.BeginOutputReadLine();
            // The constructor returns only once the script has printed its ready line, waiting at
            // most 10 seconds.
            Bridge.Until(() => Output(aReady).FirstOrDefault(), aScript, 10);
        }

        public List<string> Output(string aPrefix)
        {
            lock (Lines)
                return Lines.Where(l => l.StartsWith(aPrefix)).Select(l => l.Substring(aPrefix.Length).Trim()).ToList();
        }

        public void Dispose()
        {
            // Kill is skipped for a script that has already exited; WaitForExit then makes sure
            // the process is gone before the next test.
            if (!Server.HasExited)
                Server.Kill();
            Server.WaitForExit();
        }
    }

    /// <summary>The iKKM stand-in (stubs/ikkm_stub.py) with what it printed.</summary>
    public sealed class IKKMStandIn : StandIn
    {
        public IKKMStandIn() : base("ikkm_stub.py", "iKKM stand-in")
        {
        }

        /// <summary>The texts the register printed.</summary>
        public List<string> Printed
        {
            // Each PRINT line carries a JSON string, so parsing it restores the text with its
            // escaped line breaks.
            get { return Output("PRINT").Select(t => (string)JToken.Parse(t)).ToList(); }
        }

        /// <summary>The fields of each request sent to a command.</summary>
        public List<JObject> Requests(string aCommand)
        {
            // The prefix includes the opening brace, which is put back before parsing the rest of
            // the line as an object.
            return Output("REQUEST " + aCommand + " {").Select(t => JObject.Parse("{" + t)).ToList();
        }

        /// <summary>A call of the iKKM's web API, as another of its clients would make it.</summary>
        public string Post(string aCommand, object aFields)
        {
            var Values = new System.Collections.Specialized.NameValueCollection();
            // Every property becomes a form field with its value converted to a string.
            foreach (var Field in JObject.FromObject(aFields).Properties())
                Values[Field.Name] = (string)Field.Value;
            using (var Client = new System.Net.WebClient())
                return Encoding.UTF8.GetString(Client.UploadValues("http://127.0.0.1:8080/" + aCommand, Values));
        }
    }

    /// <summary>The Shtrih-M register stand-in (stubs/shtrih_register.py) on a pseudo-terminal.</summary>
    public sealed class RegisterStandIn : StandIn
    {
        public RegisterStandIn(int aFields = 44) : base("shtrih_register.py", "PORT", aFields.ToString())
        {
        }

        public string Port
        {
            // Single throws unless the script printed exactly one PORT line.
            get { return Output("PORT").Single(); }
        }

        /// <summary>The value it answered for a field of a table row.</summary>
        public JToken Value(int aTable, int aRow, int aField)
        {
            // The trailing space in the prefix keeps field 1 from also matching field 12, as in
            // "VALUE 2 1 12".
            return JToken.Parse(Output(string.Format("VALUE {0} {1} {2} ", aTable, aRow, aField)).Single());
        }
    }

    /// <summary>A POS on the Shtrih-M link: ENQ, ACK and NAK bytes and STX frames with their LRC.</summary>
    public abstract class PosLink : IDisposable
    {
        public const byte STX = 0x02, ENQ = 0x05, ACK = 0x06, NAK = 0x15;
        public static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);

        public abstract void Write(params byte[] aBytes);
        /// <summary>The next byte, or -1 after the timeout.</summary>
        public abstract int Read(int aTimeout);
        public abstract void Dispose();

        /// <summary>Milliseconds a frame's line pauses after its first three bytes, as a slow line delivers it.</summary>
        public int Pause;

        public int ReadByte(int aTimeout = 60000)
        {
            int Byte = Read(aTimeout);
            // A timeout or a closed connection fails the test instead of returning -1.
            Assert.True(Byte >= 0, "no answer from the bridge");
            return Byte;
        }

        public static byte[] Frame(byte aCommand, params byte[] aParams)
        {
            // Data is the command, four fixed bytes and the parameters; the header is STX and the
            // data length, so OpenCheck(1) sends length 6 with data 8D 1E 00 00 00 01.
            byte[] Data = new byte[] { aCommand, 30, 0, 0, 0 }.Concat(aParams).ToArray();
            return ShtrihMCommand.AssembleMessage(new byte[] { STX, (byte)Data.Length }, Data);
        }

        /// <summary>Reads ACK and an answer frame; returns its data (command, error code, ...).</summary>
        public byte[] ReadAnswer()
        {
            Assert.Equal(ACK, ReadByte());
            return ReadFrame();
        }

        private byte[] ReadFrame()
        {
            Assert.Equal(STX, ReadByte());
            byte[] Data = new byte[ReadByte()];
            // The check byte starts from the length and XORs in every data byte: length 2 with
            // data 8D 00 gives 02 ^ 8D ^ 00 = 8F.
            byte Lrc = (byte)Data.Length;
            for (int i = 0; i < Data.Length; i++)
                Lrc ^= Data[i] = (byte)ReadByte();
            Assert.Equal(Lrc, ReadByte());
            return Data;
        }

        /// <summary>ENQ until the register answers NAK (ready); an answer not yet acknowledged is taken first.</summary>
        public void Ready()
        {
            Write(ENQ);
            int Byte = ReadByte();
            // ACK here means an answer is still waiting; it is read and acknowledged, and ENQ is
            // repeated until NAK shows the line is idle.
            if (Byte == ACK)
            {
                ReadFrame();
                Write(ACK);
                Ready();
            }
            else
                Assert.Equal(NAK, Byte);
        }

        /// <summary>Sends a command when the register is ready, takes the answer and acknowledges it.</summary>
        public byte[] Command(byte aCommand, params byte[] aParams)
        {
            Ready();
            byte[] Whole = Frame(aCommand, aParams);
            // With a pause the first three bytes (STX, length, command) go out alone; without one
            // the second write is empty and the sleep is zero.
            int Split = Pause > 0 ? 3 : Whole.Length;
            Write(Whole.Take(Split).ToArray());
            Thread.Sleep(Pause);
            Write(Whole.Skip(Split).ToArray());
            byte[] Answer = ReadAnswer();
            Write(ACK);
            // The answer must echo the command byte, which catches answers to some other request.
            Assert.Equal(aCommand, Answer[0]);
            return Answer;
        }

        public static byte[] Number(long aValue, int aSize)
        {
            // Takes the low bytes of the value as BitConverter orders them; on a little-endian
            // machine Number(1000, 5) gives E8 03 00 00 00.
            return BitConverter.GetBytes(aValue).Take(aSize).ToArray();
        }

        public static byte[] Text(string aText, int aSize = 40)
        {
            byte[] Bytes = new byte[aSize];
            // The rest of the buffer stays zero; text longer than aSize throws from CopyTo.
            Cp1251.GetBytes(aText).CopyTo(Bytes, 0);
            return Bytes;
        }

        // The commands of a receipt: 8DH open, 80H-83H a line, 85H close with the four tenders
        public byte[] OpenCheck(byte aType)
        {
            return Command(0x8D, aType);
        }

        public byte[] Line(byte aCommand, long aQuantity, long aPrice, string aName)
        {
            // Quantity and price take five bytes each, followed by five zero bytes and a 40-byte
            // name.
            return Command(aCommand, Number(aQuantity, 5).Concat(Number(aPrice, 5)).Concat(new byte[5]).Concat(Text(aName)).ToArray());
        }

        public byte[] CloseCheck(long aCash, long aBank = 0, long aTara = 0, long aCredit = 0, long aDiscount = 0)
        {
            // Four five-byte tenders, a two-byte discount, four zero bytes and an empty 40-byte
            // text.
            return Command(0x85, Number(aCash, 5).Concat(Number(aBank, 5)).Concat(Number(aTara, 5)).Concat(Number(aCredit, 5))
                .Concat(Number(aDiscount, 2)).Concat(new byte[4]).Concat(Text("")).ToArray());
        }

        public byte[] PrintString(string aText)
        {
            return Command(0x17, new byte[] { 2 }.Concat(Text(aText)).ToArray());
        }

        /// <summary>A cash register (1AH), as the bridge answers it.</summary>
        public long CashRegister(byte aRegister)
        {
            byte[] Answer = Command(0x1A, aRegister);
            // Four bytes read from offset 3 of the answer, after the echoed command byte and the
            // bytes that follow it.
            return BitConverter.ToInt32(Answer, 3);
        }
    }

    public sealed class TcpPos : PosLink
    {
        private readonly TcpClient Client;
        private readonly NetworkStream Stream;

        public TcpPos(TcpClient aClient)
        {
            Client = aClient;
            Stream = aClient.GetStream();
        }

        public override void Write(params byte[] aBytes)
        {
            Stream.Write(aBytes, 0, aBytes.Length);
        }

        public override int Read(int aTimeout)
        {
            // The timeout is set before each read; a timeout surfaces as IOException and becomes
            // -1, as does end of stream from ReadByte itself.
            Stream.ReadTimeout = aTimeout;
            try { return Stream.ReadByte(); }
            catch (IOException) { return -1; }
        }

        public override void Dispose()
        {
            Client.Close();
        }
    }

    /// <summary>A POS on a pseudo-terminal made with libc; the bridge opens its other end, Name.</summary>
    public sealed class PtyPos : PosLink
    {
        public readonly string Name;
        private readonly int Master, Slave;

        public PtyPos()
        {
            // The master end stays with the test; ptsname gives the path of the slave end, which
            // is what the program is told to open.
            Master = posix_openpt(O_RDWR | O_NOCTTY);
            Assert.True(Master >= 0 && grantpt(Master) == 0 && unlockpt(Master) == 0, "no pseudo-terminal");
            Name = Marshal.PtrToStringAnsi(ptsname(Master));
            // Raw from the start, as a serial line is: no echo of what the POS sends first
            Slave = open(Name, O_RDWR | O_NOCTTY);
            // Termios is filled and passed back as an opaque buffer, sized larger than the
            // structure so libc never writes past it.
            byte[] Termios = new byte[256];
            tcgetattr(Slave, Termios);
            cfmakeraw(Termios);
            tcsetattr(Slave, 0, Termios);
        }

        public override void Write(params byte[] aBytes)
        {
            write(Master, aBytes, (IntPtr)aBytes.Length);
        }

        public override int Read(int aTimeout)
        {
            // Events 1 asks poll for readable data.
            PollFd[] Fds = { new PollFd { Fd = Master, Events = 1 } };
            byte[] Byte = new byte[1];
            int Ready;
            // A poll interrupted by a signal is retried with the full timeout again; any other
            // failure, or zero ready descriptors, ends the read with -1.
            while ((Ready = poll(Fds, 1, aTimeout)) < 0 && Marshal.GetLastWin32Error() == EINTR) { }
            if (Ready <= 0 || (long)read(Master, Byte, (IntPtr)1) != 1)
                return -1;
            return Byte[0];
        }

        public override void Dispose()
        {
            close(Slave);
            close(Master);
        }

        /// <summary>
        /// O_NOCTTY keeps the terminal from becoming the controlling terminal of the test process.
        /// </summary>
        const int O_RDWR = 2, O_NOCTTY = 0x100, EINTR = 4;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int Fd;
            public short Events, Revents;
        }

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int poll([In, Out] PollFd[] fds, uint count, int timeout);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
    }
}
