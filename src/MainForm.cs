/*
 * Connects the program's shared GB state to the window and runs its lifetime. Load fills GB (UI
 * context, message callback, settings, two loggers, register state, tables) and binds the controls
 * to it. Shown then queries the iKKM and starts one POS listener, TCP or serial, chosen by the
 * SerialPort setting. FormClosing stops the listeners, writes state and settings back, and stops
 * the loggers. The buttons and the autostart box act on the same GB objects and rely on Load
 * having run.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace COM2IKKM
{
    /// <summary>
    /// Главное окно: загружает настройки и состояние, запускает слушатель POS и показывает сообщения iKKM
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// At most one of the two listeners is created in MainForm_Shown and the other stays null,
        /// which is why FormClosing null-checks both.
        /// </summary>
        private A3_ShtrihMTCPListener TCPListener = null;
        private A3_ShtrihMSerialListener SerialListener = null;

        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            string Path = Application.StartupPath;
            // Load runs on the UI thread, so this stores the window's synchronization context in
            // GB.uiContext.
            GB.uiContext = SynchronizationContext.Current;
            GB.CallbackUpdateViewIKKM = AddIKKMMessage;
            GB.Settings = GB.Settings.LoadIniFile();
            // Both logs are written into the startup folder as ShtrihM.log and IKKM.log; they are
            // started here and stopped last in FormClosing.
            GB.SerialCommandLogger = new A3_Logger(Path + @"\ShtrihM.log");
            GB.SerialCommandLogger.Start();
            GB.CommonLogger = new A3_Logger(Path + @"\IKKM.log");
            GB.CommonLogger.Start();
            GB.ECRStatus = GB.ECRStatus.LoadFromFile();
            GB.KKMTables = GB.KKMTables.LoadIniFile();
            AdaptationRegistry.CheckAutoStart();

            checkBoxAutoStart.Checked = GB.Settings.AutoStart;
            // The handler is attached only after Checked is set from the settings, so loading the
            // form neither touches the registry nor re-saves the INI file.
            checkBoxAutoStart.CheckedChanged += checkBoxAutoStart_CheckedChanged;
            // The grid edits GB.ECRStatus in place, and FormClosing saves that same object, so
            // grid edits end up in the saved state file.
            propertyGridState.SelectedObject = GB.ECRStatus;
            ShowTables();
        }

        // Обращения к iKKM прокачивают сообщения (DoEvents), поэтому выполняются после показа окна
        private void MainForm_Shown(object sender, EventArgs e)
        {
            IKKM ikkm = new IKKM();
            ikkm.LoadStartData();
            ikkm.TryGetCurrentShiftInfo();

            // This exact setting value selects the TCP listener; any other value starts the serial
            // listener instead.
            if (GB.Settings.SerialPort == "ИСПОЛЬЗОВАТЬ_TCP")
            {
                TCPListener = new A3_ShtrihMTCPListener();
                TCPListener.Init();
            }
            else
            {
                SerialListener = new A3_ShtrihMSerialListener();
                SerialListener.Init();
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // IsRun is cleared before the listeners stop, state and settings are saved after they
            // stop, and the loggers are stopped last.
            GB.IsRun = false;
            if (TCPListener != null)
                TCPListener.Stop();
            if (SerialListener != null)
                SerialListener.Stop();
            GB.ECRStatus.Save2File();
            GB.Settings.SaveIniFile();
            GB.SerialCommandLogger.Stop();
            GB.CommonLogger.Stop();
        }

        private void AddIKKMMessage(object aMessage)
        {
            listBoxIKKM.Items.Add(aMessage);
        }

        // Список таблиц ККМ и содержимое выбранной таблицы
        private void ShowTables()
        {
            comboBoxTables.DataSource = GB.KKMTables.TableName.Where(t => t != null).ToList();
        }

        private void comboBoxTables_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShtrihMTableParam Table = comboBoxTables.SelectedItem as ShtrihMTableParam;
            // SelectedItem is null when nothing is selected, and the grid then keeps what it
            // already showed; Table.Value indexes GB.KKMTables.Data.
            if (Table != null)
                dataGridViewTable.DataSource = GB.KKMTables.Data[Table.Value];
        }

        private void buttonLoadTables_Click(object sender, EventArgs e)
        {
            // The table structure is read first, then the values, then both are saved, and
            // ShowTables rebinds the combo to the new names; SerialTests show that a failed load
            // leaves the window and the shown tables in place.
            GB.KKMTables.LoadFromHardWare(textBoxKKMPort.Text);
            GB.KKMTables.LoadDataFromHardWare(textBoxKKMPort.Text);
            GB.KKMTables.SaveToFile();
            ShowTables();
        }

        private void checkBoxAutoStart_CheckedChanged(object sender, EventArgs e)
        {
            GB.Settings.AutoStart = checkBoxAutoStart.Checked;
            // Checking registers this process and unchecking removes it; the setting is saved
            // right away, not only at close.
            if (GB.Settings.AutoStart)
                AdaptationRegistry.SetMyProcess();
            else
                AdaptationRegistry.RemoveMyProcess();
            GB.Settings.SaveIniFile();
        }

        private void buttonReboot_Click(object sender, EventArgs e)
        {
            // Each click makes a new IKKM object; FormTests expect a reboot request followed by a
            // second info request.
            new IKKM().Reboot();
        }

        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            new IKKM().Update();
        }
    }
}
