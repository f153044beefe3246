/*
 * Drive MainForm's own controls in a running Bridge and check what lands outside the window: the
 * WinLogon Shell value in Mono's file-backed registry, the JSON files written at close, and the
 * requests seen by IKKMStandIn. The autostart test replaces the registry's values.xml with a
 * fixture and afterwards restores the earlier file, or removes the folder if there was none.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace COM2IKKM.Tests
{
    /// <summary>The jobs reached from the window: autostart, the register state, iKKM service.</summary>
    public class FormTests
    {
        /// <summary>
        /// The file-system location where Mono keeps the WinLogon key; the test edits it directly,
        /// so it must be writable.
        /// </summary>
        const string WinLogon = @"Software\Microsoft\Windows NT\CurrentVersion\WinLogon";
        const string WinLogonStore = "/etc/mono/registry/LocalMachine/software/microsoft/windows nt/currentversion/winlogon";

        [Fact]
        public void AutoStartSetsAndRestoresTheWindowsShell()
        {
            // The WinLogon key as the stand-in puts it into Mono's registry
            string saved = Directory.Exists(WinLogonStore) ? File.ReadAllText(WinLogonStore + "/values.xml") : null;
            Directory.CreateDirectory(WinLogonStore);
            // The fixture's Shell value is /usr/bin/true, the value the checks below expect to be
            // kept and then put back.
            File.Copy(Path.Combine(Bridge.Root, "stubs", "winlogon", "values.xml"), WinLogonStore + "/values.xml", true);
            try
            {
                using (new IKKMStandIn())
                using (var bridge = new Bridge())
                {
                    var autoStart = bridge.Control<CheckBox>("checkBoxAutoStart");
                    // Checking the box sets Shell to a path ending in this program's name and
                    // saves the former Shell, /usr/bin/true, as AfterStartProcess.
                    bridge.Ui(() => autoStart.Checked = true);
                    string shell = (string)Registry.LocalMachine.OpenSubKey(WinLogon).GetValue("Shell");
                    Assert.EndsWith(@"\" + System.AppDomain.CurrentDomain.FriendlyName, shell);
                    var settings = Bridge.ReadJson("IKKMBridge.json");
                    Assert.True((bool)settings["AutoStart"]);
                    Assert.Equal("/usr/bin/true", (string)settings["AfterStartProcess"]);
                    var messages = bridge.Control<ListBox>("listBoxIKKM").Items;
                    // The list is polled for the message instead of being read once, because the
                    // message may arrive after the check has returned.
                    Bridge.Until(() =>
                    {
                        string message = null;
                        bridge.Ui(() => message = messages.Cast<string>().FirstOrDefault(m => m.Contains("> Autostart registry set to=" + shell)));
                        return message;
                    }, "autostart message in the window", 10);

                    // Unchecking puts /usr/bin/true back and empties AfterStartProcess; a direct
                    // SetMyProcess afterwards, with autostart off, must leave Shell unchanged.
                    bridge.Ui(() => autoStart.Checked = false);
                    Assert.Equal("/usr/bin/true", Registry.LocalMachine.OpenSubKey(WinLogon).GetValue("Shell"));
                    Assert.Equal("", (string)Bridge.ReadJson("IKKMBridge.json")["AfterStartProcess"]);
                    AdaptationRegistry.SetMyProcess();
                    Assert.Equal("/usr/bin/true", Registry.LocalMachine.OpenSubKey(WinLogon).GetValue("Shell"));
                }
            }
            finally
            {
                // Puts the earlier registry file back, or deletes the folder if there was none.
                if (saved != null)
                    File.WriteAllText(WinLogonStore + "/values.xml", saved);
                else
                    Directory.Delete(WinLogonStore, true);
            }
        }

        [Fact]
        public void StateEditedInTheGridIsSavedAtClose()
        {
            using (new IKKMStandIn())
            using (var bridge = new Bridge())
            {
                bridge.Ui(() =>
                {
                    var grid = bridge.Control<PropertyGrid>("propertyGridState");
                    // SelectedGridItem can be any row, so the code walks up to the root and then
                    // searches the children of its children for the label.
                    GridItem root = grid.SelectedGridItem;
                    while (root.Parent != null)
                        root = root.Parent;
                    GridItem hall = root.GridItems.Cast<GridItem>().SelectMany(c => c.GridItems.Cast<GridItem>())
                        .Single(i => i.Label == "Номер в зале");
                    // Setting the value through the descriptor changes the form's selected object
                    // itself; Close must then save LogicalNumber 7 to ShtrihState.json.
                    hall.PropertyDescriptor.SetValue(grid.SelectedObject, (byte)7);
                });
                bridge.Close();
                Assert.Equal(7, (int)Bridge.ReadJson("ShtrihState.json")["LogicalNumber"]);
            }
        }

        [Fact]
        public void RebootButtonRebootsTheIKKMAndReloadsItsInfo()
        {
            using (var ikkm = new IKKMStandIn())
            using (var bridge = new Bridge())
            {
                // One getInfo request was made at start, so a second one shows that the info was
                // reloaded after the doReboot request.
                bridge.Ui(() => bridge.Control<Button>("buttonReboot").PerformClick());
                Assert.Equal(new[] { "doReboot=true" }, ikkm.Output("MANAGE"));
                Assert.Equal(2, ikkm.Requests("apicheck/getInfo").Count);
            }
        }
    }
}
