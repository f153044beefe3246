/*
 * Static state shared across the bridge: the two file loggers, the loaded settings, the emulated
 * register state and the JSON documents received from the IKKM side, with helpers that copy those
 * documents into that state. The getters read a value by JSONPath from IKKMInfo or
 * IKKMCurrentShiftInfo and fall back to 0 or "" when the document is null, the path is missing or
 * conversion fails. LoadShiftState reads IKKMInfo, while LoadCashRegister and SetShiftState read
 * IKKMCurrentShiftInfo, so the matching document must be assigned first. UI lines go through
 * uiContext.Post, so uiContext and CallbackUpdateViewIKKM have to be set before IKKMLogInfo runs.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO.Ports;
using Newtonsoft.Json.Linq;

namespace COM2IKKM
{
    static public class GB
    {
        // Общий логгер
        static public  A3_Logger SerialCommandLogger;
        static public  A3_Logger CommonLogger;

        // Вывод входящих пакетов ШтрихМ 
        static public void ShtrihMLogger(string aMessage)
        {
            // Проверить разрешено ли логгирование и если да то записать в лог
            if (Settings.ShtrihLogEnable == true) // Log Shtrih Messages
            { Log2File("SHTR>" + aMessage); }
        }

        /// <summary>
        /// Every message goes to CommonLogger only while IKKMLogEnable is set; those containing
        /// lower-case "error" (IndexOf is case-sensitive) are also numbered, time-stamped and
        /// posted to the UI, so "read error" is posted and "Error" is not.
        /// </summary>
        static public void IKKMLogger(string aMessage)
        {
            // Проверить разрешено ли логгирование и если да то записать в лог
            if (Settings.IKKMLogEnable == true) // Log IKKM Messages
            {
                CommonLogger.Write("IKKM>" + aMessage);

                // Вывод только "ошибочных" пакетов в радник
                if(aMessage.IndexOf("error")>=0)
                {
                    // IKKMLogCounter is shared with IKKMLogInfo, so posted lines form one numbered
                    // series; "{0:000000}" pads to six digits, 42 becoming "000042", and longer
                    // numbers are printed in full.
                    IKKMLogCounter++;
                    string ss = String.Format("{0:000000}", IKKMLogCounter);
                    aMessage = ss + ">" + System.DateTime.Now.ToString() + "> " + aMessage;
		            uiContext.Post(CallbackUpdateViewIKKM, aMessage);
                }
            }
        }

        /// <summary>
        /// Posts whether or not IKKMLogEnable is set, and writes nothing to the log file.
        /// </summary>
        static public void IKKMLogInfo(string aMessage)
        {
            IKKMLogCounter++;
            string ss = String.Format("{0:000000}", IKKMLogCounter);
            aMessage = ss + ">" + System.DateTime.Now.ToString() + "> " + aMessage;
		    uiContext.Post(CallbackUpdateViewIKKM, aMessage);
        }

        static public void Log2File(string aMessage)
        {
            SerialCommandLogger.Write(aMessage);
        }

        public static JObject IKKMInfo = null;
        public static JObject IKKMInfoShort = null;

        public static JObject IKKMCurrentShiftInfo = null;

        /// <summary>
        /// Returns 0 when IKKMCurrentShiftInfo is null, when SelectToken finds nothing, or when the
        /// cast throws for a value that is not numeric, such as an object or "abc"; a real 0 cannot
        /// be told apart from these cases.
        /// </summary>
        public static decimal GetCurrentShiftValue(string aJSONToken)
        {
            decimal result = 0;
            JToken token = null;
            try
            {
                if (IKKMCurrentShiftInfo != null)
                {
                    token = IKKMCurrentShiftInfo.SelectToken(aJSONToken);
                    if (token != null)
                    {
                        // A JSON number or a string with a dot, read in any culture.
                        result = (decimal)token;
                    }
                    else result = 0;
                }
            }
            catch (Exception Ex)
            {
                result = 0;
            }
            return result;
        }

        public static string GetCurrentShiftValueStr(string aJSONToken)
        {
            string result = "";
            JToken token = null;

            try
            {
                if (IKKMCurrentShiftInfo != null)
                {
                    // ToString on a missing path throws here and lands in the catch, which returns
                    // "" and logs the path; that log text contains "error", so with IKKM logging
                    // on it is also posted to the UI.
                    token = IKKMCurrentShiftInfo.SelectToken(aJSONToken).ToString();
                    if (token != null)
                    {
                        result = token.ToString();
                    }
                    else result = "";
                }
            }
            catch (Exception Ex)
            { IKKMLogger("GetCurrentShiftValueStr " + aJSONToken + " error=" + Ex.Message); result = ""; }
            return result;
        }


        /// <summary>
        /// Builds an indented JSON text of mode, document counter, shift number and fiscal-memory
        /// byte; the byte is shown as eight binary digits, so 5 becomes "00000101". The shift
        /// number is read from the public field, the same storage that CurrentShiftNumber sets.
        /// </summary>
        public static string ShowFRState()
        {
            string results = "";
            JObject state = new JObject();
            state.Add("ECRMode", ShtrihMCommand.ECRMode);
            state.Add("DocNumber", GB.Settings.GlobaDocCounter);
            state.Add("ShiftNumber", ECRStatus.m_CurrentShiftNumber);
            state.Add("FiscalMemoryByte", Convert.ToString(ShtrihMCommand.FiscalMemoryByte, 2).PadLeft(8, '0'));
            results = state.ToString();
            return results;
        }


        /// <summary>
        /// The token text goes through int.Parse, so a fractional value like "12.5", a missing path
        /// or a null document all end as 0 without any log entry, unlike GetInfoValueStr.
        /// </summary>
        public static int GetInfoValue( string aJSONToken)
        {
            int result = 0;
            string strQ = "";
            try
            {
                if (IKKMInfo != null)
                {
                    strQ = IKKMInfo.SelectToken(aJSONToken).ToString();
                    result = int.Parse(strQ);
                }
            }
            catch (Exception Ex)
            { result = 0; }
            return result;
        }

        public static double GetInfoValueDouble(string aJSONToken)
        {
            double result = 0;
            try
            {
                if (IKKMInfo != null)
                {
                    // A JSON number or a string with a dot, read in any culture.
                    result = (double)IKKMInfo.SelectToken(aJSONToken);
                }
            }
            catch (Exception Ex)
            { result = 0; }
            return result;
        }

        public static string GetInfoValueStr(string aJSONToken)
        {
            string result = "";
            string strQ = "";
            try
            {
                if (IKKMInfo != null)
                {
                    strQ = IKKMInfo.SelectToken(aJSONToken).ToString();
                    result = strQ;
                }
            }
            catch (Exception Ex)
            { IKKMLogger("GetInfoValueStr " + aJSONToken + " error=" + Ex.Message); result = ""; }
            return result;
        }

        /// <summary>
        /// Rebuilds shift state and register totals from IKKMCurrentShiftInfo. A missing dateOpen
        /// (a closed shift) counts from DateTime.MinValue.
        /// </summary>
        public static void LoadCashRegister()
        {
            string openedTime = "";
            string shiftState = "";

            shiftState = GB.GetCurrentShiftValueStr("shiftState");
            openedTime = GB.GetCurrentShiftValueStr("dateOpen");
            DateTime d1;
            // When dateOpen is missing or not a date in the current culture, d1 stays
            // DateTime.MinValue and T1 spans centuries; that only matters for a status other than
            // "closed", which SetShiftState then treats as open for more than 24 hours.
            DateTime.TryParse(openedTime, out d1);
            TimeSpan T1 = DateTime.Now - d1;
            SetShiftState(T1, shiftState);

            // Each group of four keeps the order sale, buy, sale return, buy return, and 0–3 and
            // 121–124 receive the same sums. Any missing path yields 0, so with a null
            // IKKMCurrentShiftInfo every one of these registers is reset to 0.
            ECRStatus.CR[0] = GetCurrentShiftValue("saleDetails.sum"); // sale
            ECRStatus.CR[1] = GetCurrentShiftValue("buyDetails.sum"); // buy
            ECRStatus.CR[2] = GetCurrentShiftValue("saleReturnDetails.sum"); // sale Ret
            ECRStatus.CR[3] = GetCurrentShiftValue("buyRetDetails.sum"); // buy Ret
            ECRStatus.CR[121] = GetCurrentShiftValue("saleDetails.sum"); // GrandSum num1 
            ECRStatus.CR[122] = GetCurrentShiftValue("buyDetails.sum"); // GrandSum buy
            ECRStatus.CR[123] = GetCurrentShiftValue("saleReturnDetails.sum"); // GrandSum sale Ret
            ECRStatus.CR[124] = GetCurrentShiftValue("buyRetDetails.sum"); // GrandSum buy Ret
            ECRStatus.CR[193] = GetCurrentShiftValue("saleDetails.cash"); // Наличные sale
            ECRStatus.CR[194] = GetCurrentShiftValue("buyDetails.cash"); // Наличные buy
            ECRStatus.CR[195] = GetCurrentShiftValue("saleReturnDetails.cash"); // Наличные sale Ret
            ECRStatus.CR[196] = GetCurrentShiftValue("buyRetDetails.cash"); // Наличные buy Ret
            ECRStatus.CR[197] = GetCurrentShiftValue("saleDetails.bank"); // Картой sale 
            ECRStatus.CR[198] = GetCurrentShiftValue("buyDetails.bank"); // Картой buy
            ECRStatus.CR[199] = GetCurrentShiftValue("saleReturnDetails.bank"); // Картой sale Ret
            ECRStatus.CR[200] = GetCurrentShiftValue("buyRetDetails.bank"); // Картой buy Ret
            ECRStatus.CR[201] = GetCurrentShiftValue("saleDetails.tara"); // Тара sale 
            ECRStatus.CR[202] = GetCurrentShiftValue("buyDetails.tara"); // Тара buy
            ECRStatus.CR[203] = GetCurrentShiftValue("saleReturnDetails.tara"); // Тара sale Ret
            ECRStatus.CR[204] = GetCurrentShiftValue("buyRetDetails.tara"); // Тара buy Ret
            ECRStatus.CR[205] = GetCurrentShiftValue("saleDetails.credit"); // Без оплаты sale 
            ECRStatus.CR[206] = GetCurrentShiftValue("buyDetails.credit"); // Без оплаты  buy
            ECRStatus.CR[207] = GetCurrentShiftValue("saleReturnDetails.credit"); // Без оплаты  sale Ret
            ECRStatus.CR[208] = GetCurrentShiftValue("buyRetDetails.credit"); // Без оплаты  buy Ret
            ECRStatus.CR[241] = GetCurrentShiftValue("cashWeHave"); // Сумма наличности в денежном ящике
            ECRStatus.CR[242] = GetCurrentShiftValue("cashInTotal");     // Внесено денег в кассу
            ECRStatus.CR[243] = GetCurrentShiftValue("cashOutTotal");    // Выведено денег из кассы

            // The cast drops the fraction toward zero, so 1234.99 becomes 1234.
            ShtrihMCommand.FiscalTotalSale = (long)GetCurrentShiftValue("fiscalData.sales"); // Фискальные итоги продаж
            ShtrihMCommand.FiscalTotalBuy = (long)GetCurrentShiftValue("fiscalData.buy"); // Фискальные итоги закупов 
            ShtrihMCommand.FiscalTotalSaleRet = (long)GetCurrentShiftValue("fiscalData.saleReturn"); // Фискальные итоги возврат продаж 
            ShtrihMCommand.FiscalTotalBuyRet = (long)GetCurrentShiftValue("fiscalData.buyReturn"); // Фискальные итоги возврат закупов 

            // The summary reaches the file log only while IKKMLogEnable is set; it never contains
            // "error", so it is not posted to the UI.
            PrintCashRegistr();
        }

        public static void PrintCashRegistr()
        {
            string RStr = "";
            RStr = RStr + "REGS [193]=" + ECRStatus.CR[193].ToString();
            RStr = RStr + ", [194]=" + ECRStatus.CR[194].ToString();
            RStr = RStr + ", [195]=" + ECRStatus.CR[195].ToString();
            RStr = RStr + ", [196]=" + ECRStatus.CR[196].ToString();
            RStr = RStr + ", [241]=" + ECRStatus.CR[241].ToString();
            RStr = RStr + ", [242]=" + ECRStatus.CR[242].ToString();
            RStr = RStr + ", [243]=" + ECRStatus.CR[243].ToString();
            RStr = RStr + ", FiscalTotalSale=" + ShtrihMCommand.FiscalTotalSale.ToString();
            IKKMLogger(RStr);
        }

        /// <summary>
        /// Works from IKKMInfo and its shiftOpenedMinutes count, whereas SetShiftState gets elapsed
        /// time from its caller. Any status other than exactly "closed", including "" from a
        /// missing field, counts as open; 1440 minutes is 24 hours, so 1440 is still within it and
        /// 1441 has passed.
        /// </summary>
        public static void LoadShiftState()
        {
            int shiftOpenedMinutes = 0;

            string currState = GB.GetInfoValueStr("currentShiftStatus");
            if (currState != "closed")
            {
                shiftOpenedMinutes = GB.GetInfoValue("shiftOpenedMinutes");
                ECRStatus.m_ShiftClosed = false;
                if (shiftOpenedMinutes > 1440)
                {
                    ECRStatus.m_Gone24Hour = true;
                    ShtrihMCommand.ECRMode = ShtrihMCommand.ECR_ST_SHIFTOPEN24PASSED;
                }
                else
                {
                    ECRStatus.m_Gone24Hour = false;
                    ShtrihMCommand.ECRMode = ShtrihMCommand.ECR_ST_SHIFTOPEN24NOTPASSED;
                }
            }
            else
            {
                ECRStatus.m_Gone24Hour = false;
                ECRStatus.m_ShiftClosed = true;
                ShtrihMCommand.ECRMode = ShtrihMCommand.ECR_ST_SHIFTCLOSED;
            }
            // The int is cast to ushort unchecked, so 70000 becomes 4464; a missing value gives 0.
            ECRStatus.CurrentShiftNumber = (ushort)GB.GetInfoValue("currentShiftID");
            string serialNumber = GetInfoValueStr("factorySerialNumber");
            // Keeps the last 8 characters, for example "0001234567890" becomes "34567890".
            // An empty or non-numeric value gives 0.
            if (serialNumber.Length > 8) // Только последние 8 символов 
                serialNumber = serialNumber.Substring(serialNumber.Length - 8);
            UInt32.TryParse(serialNumber, out CurrentSerialNumber);
        }


        /// <summary>
        /// There is no null check on IKKMInfo: a null document, a missing token or non-integer text
        /// throws and is caught, returning 0. Negative values skip the wrap and the cast keeps the
        /// low 16 bits, so -1 becomes 65535.
        /// </summary>
        public static ushort lastClosedChequeId() // Последний закрытый чек
        {
            int res = 0;
            try
            {
                string ss = IKKMInfo.SelectToken("lastClosedChequeId").ToString();
                res = int.Parse(ss);
                // Wraps into 16 bits: 65535 stays 65535, 65536 becomes 0 and 131070 becomes 65534.
                if (res > 65535) res = res % 65536; // Ushort
                return (ushort)res;
            }
            catch (Exception Ex)
            {
                return 0;
            }
        }

        // Установка состояния смены
        public static void SetShiftState(TimeSpan aElapsedTime, string aShiftStatus)
        {
            // TotalMinutes is fractional, so 1440.5 minutes already counts as passed. The shift
            // number comes from shiftId in IKKMCurrentShiftInfo, with its fraction dropped by the
            // decimal-to-ushort cast, and is 0 when missing.
            int Elapsed24Hours = 1440;
  
            if (aShiftStatus != "closed")
                {
                    ECRStatus.m_ShiftClosed = false;
                    if (aElapsedTime.TotalMinutes > Elapsed24Hours)
                    {
                        ECRStatus.m_Gone24Hour = true;
                        ShtrihMCommand.ECRMode = ShtrihMCommand.ECR_ST_SHIFTOPEN24PASSED;
                    }
                    else
                    {
                        ECRStatus.m_Gone24Hour = false; 
                        ShtrihMCommand.ECRMode = ShtrihMCommand.ECR_ST_SHIFTOPEN24NOTPASSED;
                    }
                }
                else
                {
                    ECRStatus.m_Gone24Hour = false;
                    ECRStatus.m_ShiftClosed = true;
                    ShtrihMCommand.ECRMode = ShtrihMCommand.ECR_ST_SHIFTCLOSED;
                }
                ECRStatus.CurrentShiftNumber = (ushort) GetCurrentShiftValue("shiftId");
        }

        public static bool IsRun = true;

       
		
		// Эти поля для уведомления в окно radnik
		private static int IKKMLogCounter = 0;
		// Данные для отправки
		public static  SynchronizationContext uiContext= null;
		/// <summary>
		/// Post queues the callback on uiContext and returns without waiting, passing the formatted
		/// line as its state; CallbackUpdateViewIKKM is posted by IKKMLogger and IKKMLogInfo.
		/// </summary>
		public static   SendOrPostCallback CallbackUpdateViewIKKM = null;
		public static   SendOrPostCallback CallbackUpdateViewShtrih = null;

        public static int ListenPort = 1001;
        public static string SerialPort = "ИСПОЛЬЗОВАТЬ_TCP";


        /// <summary>
        /// These start with constructor defaults; A3_Settings.LoadIniFile and
        /// ShtrihState.LoadFromFile return new objects, so these fields must be reassigned with
        /// those results to take the loaded values.
        /// </summary>
        public static A3_Settings Settings = new A3_Settings();
        public static ShtrihState ECRStatus = new ShtrihState();
        // Номер смены
        public static ushort CurrentShiftNumber = 1;
        // Номер чека
        public static ushort CurrentCheckNumber = 1;
        // Заводской номер (серийный номер) 8 символов ASCII (строка)
        public static UInt32 CurrentSerialNumber=7777;

        public static ShtrihMTables KKMTables = new ShtrihMTables();

        public static SerialPort SerialConnector = null;

        /// <summary>
        /// One Stopwatch serves every StartWatch/StopWatch pair, so timings cannot nest: a second
        /// StartWatch keeps the running count going, and StopWatch resets it so the next
        /// measurement starts at zero. Both report through IKKMLogger, so nothing is logged unless
        /// IKKMLogEnable is set.
        /// </summary>
        private static Stopwatch stopwatch = new Stopwatch();
        // A Timer counter 
        public static void StartWatch(string aMessage)
        {
            IKKMLogger("======= Start watch " + aMessage + "   =====");
            stopwatch.Start();
        }

        public static void StopWatch()
        {
            stopwatch.Stop();
            Int64 res = stopwatch.ElapsedMilliseconds;
            IKKMLogger("========Stop watch (elapsed time ms.)" + res + " =====");
            stopwatch.Reset();
        }

    }
}
