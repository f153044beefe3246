namespace COM2IKKM
{
    /// <summary>
    /// Драйвер ш-к-м для фискальніка Штрих-М (Штрих-М-ФР-К)
    /// </summary>

    #region Const    
    public static partial class ShtrihMCommand
    {
        #region Control command const
        /// <summary>
        /// These are ASCII control bytes. NAK has the same value as the command code 0x15, and ENQ
        /// has the same value as ECR_ADV_BUSY, so compare them only where a control byte is
        /// expected.
        /// </summary>
        public const byte ENQ = 0x05;
        public const byte STX = 0x02;
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;
        #endregion

        #region TrueCommand        
        public const byte GET_RECORDCOUNT_FP = 0x62;
        public const byte SET_DATE_CONFIRM_23H = 0x23;
        public const byte PRINT_DOC_HEADER_18H = 0x18;
        public const byte PRINT_BOLD_STRING_12H = 0x12;
        public const byte OUTSTRETCH_29H = 0x29;
        public const byte GET_FACTORY_NUMBER = 0x0F;
        public const byte GET_ECR_STATUS_SHORT = 0x10;                      // получение кратк. статуса ККМ
        public const byte GET_ECR_STATUS = 0x11;
        public const byte BEEP = 0x13;
        public const byte PRINT_STRING = 0x17;

        public const byte GET_OPERATION_REG = 0x1B;
        public const byte READ_TABLE = 0x1F;
        public const byte GET_TABLE_SCHEMA = 0x2D;
        public const byte GET_FIELD_SCHEMA = 0x2E;
        public const byte PRINT_STRING_FONT = 0x2F;
        public const byte GET_DEVICE_METRICS = 0xFC;
        #endregion

        #region FiscalCommand
        public const byte OPEN_CHECK = 0x8d;
        public const byte SALE = 0x80;
        public const byte BUY = 0x81;
        public const byte RETURN_SALE = 0x82;
        public const byte RETURN_BUY = 0x83;
        public const byte DISCOUNT = 0x86;
        public const byte CHECK_SUBTOTAL = 0x89;
        public const byte CLOSE_CHECK = 0x85;

        #endregion

        #region Report_Command
        public const byte PRINT_REPORT_WITHOUT_CLEANING = 0x40; // упрощ печать отчёта сменного
        public const byte PRINT_REPORT_WITH_CLEANING = 0x41;    // упрощ печать отчёта суточного гашением на фискальнике - расширить

        #endregion

        #region GRAF_Command
        public const byte DRAW = 0xC1;
        public const byte PRINT_BARCODE = 0xC2;
        #endregion

        #region NEED_COMMAND

        public const byte OPEN_SHIFT = 0xE0;
        /// <summary>
        /// These repeat the values of SH_SET_EXCHANGE_PARAM_14H and SH_GET_EXCHANGE_PARAM_15H. Only
        /// these const ones can be used as case labels.
        /// </summary>
        public const byte SET_EXCHANGE_PARAM = 0x14;        
        public const byte GET_EXCHANGE_PARAM = 0x15;
        public const byte READ_FONT_PARAMETER = 0x26;
        /// <summary>
        /// This is the same byte as GET_FIELD_SCHEMA (0x2E). The two names cannot both be case
        /// labels in one switch, because the compiler rejects duplicate case values.
        /// </summary>
        public const byte GET_FIELD_STRUCT = 0x2E;
        public const byte WRITE_TABLE =0x1E;
        
        public const byte SET_TIME =0x21;
        public const byte SET_DATE =0x22;

        public const byte GET_CASH_REG =0x1A;
        public const byte CASH_INCOME =0x50;
        public const byte CASH_OUTCOME =0x51;

        public const byte CUT_CHECK =0x25;
        public const byte OPEN_DRAWER = 0x28;
        public const byte CANCEL_CHECK =0x88;

        public const byte ECT_BY_SHIFT_NUMBER =0xa6; //Электронная контрольная лента заданной смены
        public const byte EKLZ_BYCODE2REPORT =0xae;  // ЭКЛЗ - Итог по коду 2 в регистрах

        #endregion

        #region TABLE
        public const byte REG0 = 0x00;
        public const byte REG1 = 0x01;
        public const byte REG2 = 0x02;
        public const byte REG3 = 0x03;

        /// <summary>
        /// These are register numbers. 0xc1 and 0xc2 share their values with DRAW and
        /// PRINT_BARCODE, so a bare byte does not tell which one is meant. Each group of four runs
        /// sale, buy, return sale, return buy in the CHECKTYPE order, so the group base plus the
        /// check type gives the register. For example, 0xc9 + CHECKTYPE_SALE_RET (2) = 0xcb, which
        /// is REG_OT3_RETSALE.
        /// </summary>
        public const byte REG_CASH_SALE = 0xc1;
        public const byte REG_CASH_BUY = 0xc2;
        public const byte REG_CASH_RETSALE = 0xc3;
        public const byte REG_CASH_RETBUY = 0xc4;

        public const byte REG_OT2_SALE = 0xc5;
        public const byte REG_OT2_BUY = 0xc6;
        public const byte REG_OT2_RETSALE = 0xc7;
        public const byte REG_OT2_RETBUY = 0xc8;

        public const byte REG_OT3_SALE = 0xc9;
        public const byte REG_OT3_BUY = 0xca;
        public const byte REG_OT3_RETSALE = 0xcb;
        public const byte REG_OT3_RETBUY = 0xcc;

        public const byte REG_OT4_SALE = 0xcd;
        public const byte REG_OT4_BUY = 0xce;
        public const byte REG_OT4_RETSALE = 0xcf;
        public const byte REG_OT4_RETBUY = 0xd0;

        /// <summary>
        /// The number in each name is the register's decimal value: 0x79 is 121, and REG192 (0xc0)
        /// sits just before REG_CASH_SALE (0xc1).
        /// </summary>
        public const byte REG121 = 0x79;
        public const byte REG122 = 0x7a;
        public const byte REG123 = 0x7b;
        public const byte REG124 = 0x7c;

        public const byte REG185 = 0xb9;
        public const byte REG186 = 0xba;
        public const byte REG187 = 0xbb;
        public const byte REG188 = 0xbc;
        public const byte REG189 = 0xbd;
        public const byte REG190 = 0xbe;
        public const byte REG191 = 0xbf;
        public const byte REG192 = 0xc0;
        
        public const byte REG_CASH_SHIFT = 0xf1;
        public const byte REG_INCOM_SHIFT = 0xf2;
        public const byte REG_OUTCOM_SHIFT = 0xf3;
    #endregion
    }
    #endregion
    public static partial class ShtrihMCommand
    {
        #region Variables

        public static Crc32 _CRC32 = new Crc32();

        #region Const1
        /// <summary>
        /// тип чека продажа - 0
        /// </summary>
       public static byte CHECKTYPE_SALE = 0;
        /// <summary>
        /// тип чека покупка - 1
        /// </summary>
       public static byte CHECKTYPE_BUY = 1;
        /// <summary>
        /// тип чека возврат продажи - 2
        /// </summary>
       public static byte CHECKTYPE_SALE_RET = 2;
        /// <summary>
        /// тип чека возврат покупки - 3
        /// </summary>
       public static byte CHECKTYPE_BUY_RET = 3;

        /// <summary>
        /// в режиме 24 часа состояние открытия документа
        /// </summary>
       public static byte ECR_ST_OPENDOC_SALE = 0x08;
        /// <summary>
        /// в режиме 24 часа состояние открытия документа
        /// </summary>
       public static byte ECR_ST_OPENDOC_BUY = 0x18;
        /// <summary>
        /// в режиме 24 часа состояние открытия документа
        /// </summary>
       public static byte ECR_ST_OPENDOC_RETSALE = 0x28;
        /// <summary>
        /// в режиме 24 часа состояние открытия документа
        /// </summary>
       public static byte ECR_ST_OPENDOC_RETBUY = 0x38;

        /// <summary>
        /// режим ККМ
        /// </summary>

       public static byte ECR_ST_PRINTERREADY = 0x00;
        /// <summary>
        /// режим ККМ - в данный момент выполняется длительная операция.(NON USE)
        /// </summary>
       public static byte ECR_ST_DATAOUT = 0x01;
        /// <summary>
        /// режим ККМ - смена открыта и не 24 часа
        /// </summary>
       public static byte ECR_ST_SHIFTOPEN24NOTPASSED = 0x02;
        /// <summary>
        /// режим ККМ - смена открыта > 24часа
        /// </summary>

       public static byte ECR_ST_SHIFTOPEN24PASSED = 0x03;
        /// <summary>
        /// режим ККМ - закончилась рабочая смена
        /// </summary>

       public static byte ECR_ST_SHIFTCLOSED = 0x04;
        /// <summary>
        /// режим ККМ - блокирован неправильный пароль налогового инспектора
        /// </summary>
       public static byte ECR_ST_BLOCKING = 0x05;
        /// <summary>
        /// режим ККМ - ожидание подтверждения ввода даты
        /// </summary>
       public static byte ECR_ST_WHAITDATE = 0x06;
        /// <summary>
        /// режим ККМ - разрешение изменения положения десятичной точки
        /// </summary>
       public static byte ECR_ST_POINTCHANGE = 0x07;

       /// <summary>
       /// ECRMode is set from ECR_ST_SHIFTOPEN24NOTPASSED (0x02). This only works because that
       /// field is declared above it in this same part, and the static initializers of one part run
       /// in text order. If this line moved above it, ECRMode would start as 0.
       /// </summary>
       public static byte ECRMode = ECR_ST_SHIFTOPEN24NOTPASSED; //   по умолчанию вводим ВО ВРЕМЯ смену

        public static byte ECR_ADV_READY = 0x00;
        public static byte ECR_ADV_BUSY = 0x05;

        public static byte ECRAdvancedMode = ECR_ADV_READY;
        #endregion

        #region Const2
        //;ERROR
        public static byte SH_ERROR_NOT_SERVICED = 0x08; // команда не поддерживается
        /// <summary>
        /// These error codes are static fields, not const. They are read at run time and cannot
        /// serve as switch case labels.
        /// </summary>
        public static byte SH_ERROR_EXCEEDED24 = 0x4E;
        public static byte SH_ERROR_HARDWARE = 0x7B;
        public static byte SH_ERROR_CASHLESS = 0x26;
        public static byte SH_ERROR_INCORRECT_PARAM = 0x33;
        public static byte SH_ERROR_TOTAL_LESS = 0x45;      // сумма чека меньше суммы аннулируемой чека
        public static byte SH_ERROR_NONCASH_LARGER = 0x4D;          // сумма по не совпадает с общей суммой чека

        //;ExchangeParameter
        public static byte SH_SET_EXCHANGE_PARAM_14H = 0x14;
        public static byte SH_GET_EXCHANGE_PARAM_15H = 0x15;
        #endregion

        /// <summary>
        /// This starts as null, and readers must allow for that until it is assigned.
        /// </summary>
        public static Check CheckData = null;

        public static string PrintBuffer = "";

        public static string NonFiscalPrintBuffer = "";

        public static PrintBufferType PrintBufferState = PrintBufferType.NonFiscalStop;

        private static System.Diagnostics.Stopwatch RunTime = new System.Diagnostics.Stopwatch();

        public static long FiscalTotalSale = 0;
        public static long FiscalTotalBuy = 0;
        public static long FiscalTotalSaleRet = 0;
        public static long FiscalTotalBuyRet = 0;

        public static byte FiscalMemoryByte = 0;

        /// <summary>
        /// As a ushort, the counter wraps from 65535 to 0 on ++ in the default unchecked context.
        /// </summary>
        public static ushort IncCheckNumber = 0;

        /// <summary>
        /// This maps a nibble 0–15 to an upper-case hex digit. For 0xAB, hexDigits[0xA] then
        /// hexDigits[0xB] give "AB". Any index above 15 throws.
        /// </summary>
        private static char[] hexDigits = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        #endregion
    }
}
