/*
 * Holds the emulated register state: a 248-slot decimal register array, shift flags, operator,
 * mode and software version data, and fiscal-memory counters. Most values sit in private backing
 * fields behind plain properties whose System.ComponentModel attributes drive how a property grid
 * groups, labels and edits them. Save2File writes the object as JSON to ShtrihState.json in the
 * startup folder. LoadFromFile first saves the current object when that file is absent, then
 * returns a new deserialized instance. GB fills the registers and shift fields from the IKKM
 * documents.
 */
using System;
using System.IO;
using System.ComponentModel;

using Newtonsoft.Json;

namespace COM2IKKM
{
    public class ShtrihState
    {
        /// <summary>
        /// GB.LoadCashRegister writes slots 0–3, 121–124, 193–208 and 241–243; the length of 248
        /// makes 0–247 valid. On load Json.NET builds this array from the file, so its length
        /// follows the file and not this initializer.
        /// </summary>
        public decimal[] CR = new decimal[248];
        // Был ли после открытия смены переход через 24 часа
        public bool m_Gone24Hour = false;

        // В общем случае это поле не может быть объявлено как перечислимый тип из Int32 из-за того,
        // что оптическая ОККД может присысылать флаги как два байта. Для правильного
        // определения состояния буферов принтера чековв в v21 флаги нужно использовать 
        // именно 2 байта. В версии v20 того же драйвера при получении флагов из ЭЛТИС-исполнения СОМ-сервера
        // флаги приходили мне одним байтом, что создавало серьезную проблему, когда использовался второй байт
        //
        private ushort m_FlagFR;
        /// <summary>
        /// Public fields such as this one are serialized alongside their properties, so the JSON
        /// names each value twice and both entries set the same storage on load. GB.ShowFRState
        /// reads this field directly, while GB writes it through CurrentShiftNumber.
        /// </summary>
        public ushort m_CurrentShiftNumber = 1;
        public bool m_ShiftClosed = true;
        /// <summary>
        /// Private fields are not serialized themselves; their values reach the JSON through the
        /// public properties below.
        /// </summary>
        private byte m_OperatorNumber = 1;
        private byte m_ECRMode;
        private byte m_ECRAdvancedMode;
        public string m_ECRSoftVersion = "A6";
        public ushort m_ECRBuild = 392;
        public DateTime m_ECRSoftDate = Convert.ToDateTime("01/01/2012 14:50:50");
        public byte m_LogicalNumber = 1;
        private ushort m_OpenDocumentNumber = 1;

        // Порт ФР
        private byte m_SerialPort = 11;
        private string m_FMSoftVersion = "A6";
        private ushort m_FMBuild = 392;
        private DateTime m_FMSoftDate = Convert.ToDateTime("01/01/2012 14:50:50");

        // Флаги состояния ФП
        private byte m_FlagFM;

        // Количество свободных записей
        private ushort m_FreeRecordInFM = 2000;
        // Количество перерегистраций
        private byte m_RegistrationNumber = 1;
        // Количество оставшихся регистраций
        private byte m_FreeRegistration = 15;

        /// <summary>
        /// Each property passes straight to its backing field with no range or consistency checks.
        /// The attributes only shape how a property grid shows it: Category groups it, DisplayName
        /// labels it, Description gives the help text and ReadOnly(false) keeps it editable.
        /// </summary>
        [ReadOnly(false),
         Description("Два байта"),
         Category("Основные настройки"),
         DisplayName("Номер текущей смены")]
        public ushort CurrentShiftNumber
        {
            get { return this.m_CurrentShiftNumber; }
            set { this.m_CurrentShiftNumber = value; }
        }
        [ReadOnly(false),
         Description("Логическая"),
         Category("Основные настройки"),
         DisplayName("Смена закрыта")]
        public bool ShiftClosed
        {
            get { return this.m_ShiftClosed; }
            set { this.m_ShiftClosed = value; }
        }
        [ReadOnly(false),
         Description("Логическая"),
         Category("Основные настройки"),
         DisplayName("Прошло 24 часа")]
        public bool Gone24Hour
        {
            get { return this.m_Gone24Hour; }
            set { this.m_Gone24Hour = value; }
        }
        [ReadOnly(false),
         Description("Диапазон 0-255"),
         Category("Основные настройки"),
         DisplayName("Порядковый номер оператора")]
        public byte OperatorNumber
        {
            get { return this.m_OperatorNumber; }
            set { this.m_OperatorNumber = value; }
        }
        [ReadOnly(false),
         Description("Два байта"),
         Category("Основные настройки"),
         DisplayName("Версия ПО ФР")]
        public string ECRSoftVersion
        {
            get { return this.m_ECRSoftVersion; }
            set { this.m_ECRSoftVersion = value; }
        }
        [ReadOnly(false),
         Description("Два байта"),
         Category("Основные настройки"),
         DisplayName("Сборка ПО ФР")]
        public ushort ECRBuild
        {
            get { return this.m_ECRBuild; }
            set { this.m_ECRBuild = value; }
        }
        [ReadOnly(false),
         Description("(3 байта) ДД-ММ-ГГ"),
         Category("Основные настройки"),
         DisplayName("Дата ПО ФР")]
        public DateTime ECRSoftDate
        {
            get { return this.m_ECRSoftDate; }
            set { this.m_ECRSoftDate = value; }
        }
        [ReadOnly(false),
         Description("(1 байт"),
         Category("Основные настройки"),
         DisplayName("Номер в зале")]
        public byte LogicalNumber
        {
            get { return this.m_LogicalNumber; }
            set { this.m_LogicalNumber = value; }
        }
        [ReadOnly(false),
         Description("Два байта"),
         Category("Основные настройки"),
         DisplayName("Сквозной номер текущего документа")]
        public ushort OpenDocumentNumber
        {
            get { return this.m_OpenDocumentNumber; }
            set { this.m_OpenDocumentNumber = value; }
        }
        [ReadOnly(false),
         Description("Два байта"),
         Category("Основные настройки"),
         DisplayName("Флаги ФР")]
        public ushort FlagFR
        {
            get { return this.m_FlagFR; }
            set { this.m_FlagFR = value; }
        }
        /// <summary>
        /// This mode is separate from ShtrihMCommand.ECRMode: GB's shift routines and ShowFRState
        /// use that one and never read or write this property.
        /// </summary>
        [ReadOnly(false),
         Description("1 байт"),
         Category("Основные настройки"),
         DisplayName("Режим ФР")]
        public byte ECRMode
        {
            get { return this.m_ECRMode; }
            set { this.m_ECRMode = value; }
        }
        [ReadOnly(false),
         Description("1 байт"),
         Category("Основные настройки"),
         DisplayName("Подрежим ФР")]
        public byte ECRAdvancedMode
        {
            get { return this.m_ECRAdvancedMode; }
            set { this.m_ECRAdvancedMode = value; }
        }
        [ReadOnly(false),
         Description("1 байт"),
         Category("Основные настройки"),
         DisplayName("Порт ФР")]
        public byte SerialPort
        {
            get { return this.m_SerialPort; }
            set { this.m_SerialPort = value; }
        }
        [ReadOnly(false),
         Description("Строка"),
         Category("Основные настройки"),
         DisplayName("Версия ПО ФП(фискальной памяти)")]
        public string FMSoftVersion
        {
            get { return this.m_FMSoftVersion; }
            set { this.m_FMSoftVersion = value; }
        }
        [ReadOnly(false),
         Description("Два байта"),
         Category("Основные настройки"),
         DisplayName("Сборка ПО ФП(фискальной памяти)")]
        public ushort FMBuild
        {
            get { return this.m_FMBuild; }
            set { this.m_FMBuild = value; }
        }
        [ReadOnly(false),
         Description("(3 байта) ДД-ММ-ГГ"),
         Category("Основные настройки"),
         DisplayName("Дата ПО ФП(фискальной памяти)")]
        public DateTime FMSoftDate
        {
            get { return this.m_FMSoftDate; }
            set { this.m_FMSoftDate = value; }
        }
        [ReadOnly(false),
         Description("Два байта"),
         Category("Основные настройки"),
         DisplayName("Флаги ФП(фискальной памяти)")]
        public byte FlagFM
        {
            get { return this.m_FlagFM; }
            set { this.m_FlagFM = value; }
        }
        [ReadOnly(false),
         Description("Два байта"),
         Category("Основные настройки"),
         DisplayName("Количество свободных записей в ФП(фискальной памяти)")]
        public ushort FreeRecordInFM
        {
            get { return this.m_FreeRecordInFM; }
            set { this.m_FreeRecordInFM = value; }
        }
        [ReadOnly(false),
         Description("1 байт"),
         Category("Основные настройки"),
         DisplayName("Количество перерегистраций (фискализаций)")]
        public byte RegistrationNumber
        {
            get { return this.m_RegistrationNumber; }
            set { this.m_RegistrationNumber = value; }
        }
        [ReadOnly(false),
         Description("1 байт"),
         Category("Основные настройки"),
         DisplayName("Количество оставшихся перерегистраций")]
        public byte FreeRegistration
        {
            get { return this.m_FreeRegistration; }
            set { this.m_FreeRegistration = value; }
        }

        /// <summary>
        /// Serializes without indentation, so the file is one line, and overwrites any previous
        /// file; every public field and property is included, CR with all its slots.
        /// </summary>
        public void Save2File()
        {
            string Path = System.Windows.Forms.Application.StartupPath;
            string Data = JsonConvert.SerializeObject(this);
            File.WriteAllText(Path + @"\ShtrihState.json", Data);
        }

        /// <summary>
        /// Returns a new object and leaves this one unchanged, so callers must store the result.
        /// Json.NET creates the instance through the default constructor, so members absent from
        /// the file keep the defaults declared here, while members present replace them.
        /// </summary>
        public ShtrihState LoadFromFile()
        {
            string Path = System.Windows.Forms.Application.StartupPath;
            string Data = "";
            if (File.Exists(Path + @"\ShtrihState.json") == false)
            {
                Save2File();
            }
            Data = File.ReadAllText(Path + @"\ShtrihState.json");
            ShtrihState LoadedState = JsonConvert.DeserializeObject<ShtrihState>(Data);
            return LoadedState;

        }



    }

}
