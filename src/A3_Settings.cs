/*
 * Keeps the bridge configuration in public fields that Newtonsoft.Json writes to and reads from
 * IKKMBridge.json in the startup folder. LoadIniFile saves the current instance when that file is
 * absent, so a first run leaves a file of defaults. It then deserializes a new instance and splits
 * four multi-line text fields into string arrays.
 */
using System;
using System.IO;

using Newtonsoft.Json;



namespace COM2IKKM
{
    // Settings
    public class A3_Settings
    {
        // Параметры IKKM-Bridge
        public string IKKMServer = "192.168.1.1";
        public int GlobaDocCounter = 1;
        public string AfterStartProcess = "";
        public string TeamViewerPath = "";
        public int WebApiKEY; 
        public string SerialPort = "ИСПОЛЬЗОВАТЬ_TCP";
        public bool AutoStart = false;
        public string KeyWordCheckHeader = "";
        public string KeyWordCheckBody = "";
        public string SETR_CashOutHeader = "";
        public string SETR_CashInHeader = "";
        public string SETR_XReportHeader = "";
        public string SETR_ZReportHeader = "";
        public string PRN_NonFiscalDocHeader = "";
        public string PRN_NonFiscalDocTail = "";
        public string PRN_FiscalDocHeader = "";
        public string PRN_FiscalDocTail = "";
        public string ExceptionWord = "";
        /// <summary>
        /// Derived lists: LoadIniFile fills LST_ExceptionWord, LST_FiscalDocHeader,
        /// LST_NonFiscalDocHeader and LST_NonFiscalDocTail from their text fields; on an instance
        /// that has not been loaded they are null.
        /// </summary>
        public string[] LST_ExceptionWord;
        public string[] LST_NonFiscalDocHeader;
        public string[] LST_NonFiscalDocTail;
        public string[] LST_FiscalDocHeader;
        public string[] LST_FiscalDocTail;

        public int ListenerPort = 9000;
        public int SerialListenerInterval = 100;
        public string POSType = "Неопределено";
        public bool DividePriceOn100 = false;
        public bool DisableCMDOpenDrawer = true;

        //====Flags===============
        // Включить логирование пакетов ШтрихМ
        public bool ShtrihLogEnable = false;
        // Включить логгирование пакетов IKKM 
        public bool IKKMLogEnable = false;
        // Печать JSON строк на экране
        public bool IKKMPrintJSON = false;
        // Разрешить выдавать наличность перед Z-отчетом
        public bool CashOutBeforZ = false;

        public void SaveIniFile()
        {
            string Path = System.Windows.Forms.Application.StartupPath;
            string Data = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(Path + @"\IKKMBridge.json", Data);
        }

        /// <summary>
        /// Returns a new object rather than updating this one, so the caller has to keep the return
        /// value; this instance only supplies the defaults written when the file is missing.
        /// </summary>
        public A3_Settings LoadIniFile()
        {
            string Path = System.Windows.Forms.Application.StartupPath;
            string Data = "";
            if (File.Exists(Path + @"\IKKMBridge.json") == false)
            {
                SaveIniFile();
            }

            Data = File.ReadAllText(Path + @"\IKKMBridge.json");
            A3_Settings LoadedSetting = JsonConvert.DeserializeObject<A3_Settings>(Data);
            // Списки слов для печати: по одному слову в строке
            string[] Lines = { "\r\n", "\r", "\n" };
            // Splitting tries "\r\n" before "\r" and "\n", so a Windows line break counts once;
            // with StringSplitOptions.None blank lines stay: "a\r\nb" gives two items, "a\n\nb"
            // three with an empty middle one, and an empty field gives one empty string.
            LoadedSetting.LST_ExceptionWord = LoadedSetting.ExceptionWord.Split(Lines, StringSplitOptions.None);
            LoadedSetting.LST_FiscalDocHeader = LoadedSetting.PRN_FiscalDocHeader.Split(Lines, StringSplitOptions.None);
            LoadedSetting.LST_NonFiscalDocHeader = LoadedSetting.PRN_NonFiscalDocHeader.Split(Lines, StringSplitOptions.None);
            LoadedSetting.LST_NonFiscalDocTail = LoadedSetting.PRN_NonFiscalDocTail.Split(Lines, StringSplitOptions.None);
            return LoadedSetting;
            
        }
    }
}
