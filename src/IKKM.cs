/*
 * Drives a cash register over its HTTP API: each operation posts a form with the current key to
 * port 8080 of IKKMServer through CallWebAPI, which turns the reply into an integer result plus
 * JSON text when the body is not a number. Fiscal documents treat a successful result as the next
 * key, storing it here and in GB.Settings, and most then add their amounts to GB.ECRStatus.CR
 * counters and save the settings file. GetInfo, GetInfoMinimum and GetCurrentShiftInfo parse JSON
 * into the JObject fields that the getters at the end read, so one of them must run first. Try*
 * methods repeat a call until its result qualifies or attempts run out.
 */
using System;
using System.Collections.Specialized;
using Newtonsoft.Json;
using System.Net;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data;

namespace COM2IKKM
{
    /// <summary>
    /// Класс описывает объект взаимодействия с ККМ
    /// </summary>
    public class IKKM
    {
        #region "Поля"
        /// <summary>
        /// One WebClient serves every request of this instance, and WebClient allows only one
        /// operation at a time, so calls on the same instance must not overlap.
        /// </summary>
        private WebClient _client = null;

        /// <summary>
        /// Returned by TestJsonError when a reply carries an auth property or is not a JSON object.
        /// </summary>
        public int RETV_INCORRECT_WAK = -1;
        public int ERROR = 0;
        public int RETV_OK = 0;

        //Full API
        public JObject IKKMInfo = null;

        //Short API
        public JObject IKKMInfoShort = null;

        //Current Shift Info
        public JObject IKKMCurrentShiftInfo = null;

        //Адрес ККМ сервера
        public string IKKMServer = "";

        public string CurrentKEY = "";
        /// <summary>
        /// Sent as the key field of every request; successful fiscal documents replace it with the
        /// number the register returns and copy it to GB.Settings.WebApiKEY for SaveIniFile to
        /// write out.
        /// </summary>
        public int CurrentKEYInt = 0;
        #endregion

        #region "Конструктор класса IKKM"
        /// <summary>
        /// Конструктор объекта IKKM
        /// </summary>
        public IKKM()
        {
            // Server and key are copied from GB.Settings once here; TryGetInfoMinimum and
            // LoadStartData read the settings again, while the other methods use these copies.
            this._client = new WebClient();
            IKKMServer = GB.Settings.IKKMServer;
            CurrentKEYInt = GB.Settings.WebApiKEY;                 
        }
        #endregion

        #region "Вызов ККМ"
        /// <summary>
        /// Вызов ККМ по Web
        /// </summary>
        /// <returns></returns>
        public int CallWebAPI(NameValueCollection aValues, string aCommand, string aBaseValue, out string aJsonResult)
        {
            byte[] responsebytes;
            int retval = 0;
            string responsebody = "";

            aJsonResult = "";

            try
            {
                // aCommand is appended as given, so it may carry a sub-path or a query string, as
                // apicheck/getInfo and apimanage do.
                string qstring = @"http://" + IKKMServer + ":8080/" + aCommand;
                // UploadValues sends the collection as a form-encoded POST and blocks until the
                // reply arrives or fails.
                responsebytes = this._client.UploadValues(qstring, aValues);
                
                var responsetext = Encoding.Default.GetString(responsebytes);
                
                // A numeric body is the result itself, e.g. "1234" returns 1234 with aJsonResult
                // empty; any other body, such as a JSON object, goes to aJsonResult and the result
                // is 0, because TryParse leaves retval at 0 on failure.
                if (!Int32.TryParse(responsetext, out retval))
                {
                    aJsonResult = responsetext;
                }

                return retval;
            }
            catch (WebException wex)
            {
                // With a response body the register's own code is returned; without one only the
                // status is logged and mapped below.
                if (wex.Response != null)
                {
                    responsebody = new StreamReader(wex.Response.GetResponseStream()).ReadToEnd();
                    // An HTTP error body is expected to be a bare integer code; any other body,
                    // such as an error page, counts as -200.
                    if (!Int32.TryParse(responsebody, out retval))
                        retval = -200;
                    GB.IKKMLogger("CallWebAPI(" + aCommand + ">" + aBaseValue + ") ошибка=" + retval.ToString() + " " + IKKMErrors.Error(retval));
                    return retval;
                }
                else
                {
                    GB.IKKMLogger("CallWebAPI(" + aCommand + ">" + aBaseValue + ") ошибка=" + wex.Status.ToString() + " " + wex.Message);
                }
                // No response at all: a failed connection gives -300, any other status, such as a
                // timeout, gives -200.
                if (wex.Status == WebExceptionStatus.ConnectFailure)
                {
                    return -300;
                }
                else
                {
                    return -200;
                }
            }
            catch (Exception ex)
            {
                GB.IKKMLogger("CallWebAPI(" + aCommand + ">" + aBaseValue + ") ошибка=" + ex.Message);
                // Errors outside WebClient's web errors also come back as -300, a code several
                // retry loops repeat on.
                retval = -300;
                return retval;
            }            
        }
        #endregion

        #region "Проверки"
        /// <summary>
        /// Проверка связи с ККМ, клонирование таймеров ККМ
        /// </summary>
        /// <returns></returns>
        public int ApiCheck(string aBaseValue)
        {
            int result = 0;
            string jsonresponsebody = "";

            //POST /apicheck HTTP/1.1
            //     .....
            //key=<KEY>
            NameValueCollection values = new NameValueCollection();
            // Only the key is posted to apicheck, so the register answers a bare liveness check;
            // aBaseValue just labels the log line.
            values["key"] = this.CurrentKEYInt.ToString();
            result = this.CallWebAPI(values, "apicheck", aBaseValue, out jsonresponsebody);
            return result;
        }
        #endregion

        #region "Печать"
        /// <summary>
        /// Печать текстовой строки
        /// </summary>
        /// <returns></returns>
        public int PrintText(string aText)
        {
            int result = 0;
            string jsonresponsebody = "";

            //POST /api HTTP/1.1
            //     .....
            //key  = <KEY>
            //print=голубая вода
            NameValueCollection values = new NameValueCollection();
            values["key"] = this.CurrentKEYInt.ToString();
            // The text travels in the print field to apiprint; Cut and OpenCashier send control
            // strings through the same field.
            values["print"] = aText;
            string qstring = @"http://" + IKKMServer + ":8080/apiprint";
            result = this.CallWebAPI(values, "apiprint", "PrintText", out jsonresponsebody);
            return result;
        }

        /// <summary>
        /// Печать с контролем ошибок
        /// </summary>
        /// <returns></returns>
        public int TryPrintText(string aText)
        {
            int result = 0;
            // Up to 20 retries after the first call, 21 requests in all, with no pause between
            // them.
            int attempts = 20;

            GB.StartWatch("TryPrintText");
            result = this.PrintText(aText);
            GB.IKKMLogger("TryPrintText result =" + result.ToString());

            for (int i = 0; i < attempts; i++)
            {
                //-2 Нет бумаги
                //-6 Идет печать 
                //-300 Связь с ККМ прервана
                if (result == -2 || result == -6 || result == -300)
                {
                    result = PrintText(aText);
                    GB.IKKMLogger("TryPrintText result =" + result.ToString());
                }
                else
                {
                    break;
                }
            }
            GB.StopWatch();
            return result;
        }
        #endregion

        #region "Подождать печать, Turbo"
        /// <summary>
        /// Sends NoWaitPrinter up to 16 times, stopping at the first result of exactly 0, so a
        /// positive result is retried too; DoEvents lets the form process messages between
        /// attempts.
        /// </summary>
        public int TryNoWaitPrinter()
        {
            int result;
            int attempts = 15;
            GB.StartWatch("TryNoWaitPrinter");

            System.Windows.Forms.Application.DoEvents();
            result = NoWaitPrinter();
            for (int i = 0; i < attempts; i++)
            {
                Application.DoEvents();
                if (result == 0)
                {
                    break;
                }
                else
                {
                    result = NoWaitPrinter();
                }
            }
            GB.StopWatch();
            return result;
        }

        /// <summary>
        /// Вызов noWaitPrinter()
        /// </summary>
        /// <returns></returns>
        public int NoWaitPrinter()
        {
            int result = 0;
            string jsonresponsebody = "";

            NameValueCollection values = new NameValueCollection();
            values["key"] = this.CurrentKEYInt.ToString();
            // Goes to apicheck like ApiCheck with one extra flag field; the result is returned
            // without touching the key.
            values["noWaitPrinter"] = "noWaitPrinter";

            result = this.CallWebAPI(values, "apicheck", "noWaitPrinter", out jsonresponsebody);
            return result;
        }

        /// <summary>
        /// Ускорить таймер
        /// </summary>
        /// <returns></returns>
        public int TryTurbo()
        {
            // Same pattern as TryNoWaitPrinter: up to 16 calls, stopping once Turbo returns
            // exactly 0.
            int result;
            int attempts = 15;
            GB.StartWatch("TryTurbo");

            System.Windows.Forms.Application.DoEvents();
            result = Turbo();
            for (int i = 0; i < attempts; i++)
            {
                Application.DoEvents();
                if (result == 0)
                {
                    break;
                }
                else
                {
                    result = Turbo();
                }
            }
            GB.StopWatch();
            return result;
        }

        /// <summary>
        /// Вызов timersFast()
        /// </summary>
        /// <returns></returns>
        public int Turbo()
        {
            int result = 0;
            string jsonresponsebody = "";

            NameValueCollection values = new NameValueCollection();
            values["key"] = this.CurrentKEYInt.ToString();
            // Like NoWaitPrinter, a flag field on apicheck whose reply leaves the key unchanged.
            values["timersFast"] = "timersFast";

            result = this.CallWebAPI(values, "apicheck", "Turbo", out jsonresponsebody);
            return result;
        }
        #endregion

        #region "Beep"
        /// <summary>
        /// Звуковой сигнал
        /// </summary>
        /// <returns></returns>
        public int Beep()
        {
            int result = 0;
            string jsonresponsebody = "";

            NameValueCollection values = new NameValueCollection();
            values["key"] = this.CurrentKEYInt.ToString();
            // The flag value is sent as given; the log label is Beep.
            values["beep"] = "--beep--";

            result = this.CallWebAPI(values, "apicheck", "Beep", out jsonresponsebody);
            return result;
        }
        #endregion

        #region "OpenCashier"
        /// <summary>
        /// Открыть ящик
        /// </summary>
        /// <returns></returns>
        public int OpenCashier()
        {
            int result = 0;
            string jsonresponsebody = "";
            int attempts = 10;

            // When opening the drawer by command is disabled in settings, nothing is sent and 0 is
            // returned as success.
            if (GB.Settings.DisableCMDOpenDrawer)
            {
                return result;
            }

            GB.StartWatch("OpenCashier");
            NameValueCollection values = new NameValueCollection();
            values["key"] = this.CurrentKEYInt.ToString();
            values["print"] = "--open-cash--";
            string uristr = @"http://" + IKKMServer + ":8080" + "/apiprint";
            result = this.CallWebAPI(values, "apiprint", "OpenCasher", out jsonresponsebody);

            // Up to 10 retries while the result is negative; a result of 0 or more ends them.
            for (int i = 0; i < attempts; i++)
            {
                if (result >= 0)
                {
                    break;
                }
                else
                {
                    result = CallWebAPI(values, "api", "OpenCasher", out jsonresponsebody);
                }
            }

            GB.StopWatch();
            return result;
        }
        #endregion

        #region "Cut"
        /// <summary>
        /// Отрезать чек
        /// </summary>
        /// <returns></returns>
        public int Cut()
        {
            int result = 0;
            string jsonresponsebody = "";

            //POST /api HTTP/1.1
            //     .....
            //key  = <KEY>
            //print=--cut--
            NameValueCollection values = new NameValueCollection();
            values["key"] = this.CurrentKEYInt.ToString();
            // The print field carries a control string instead of receipt text.
            values["print"] = "--cut--";
            string qstring = @"http://" + IKKMServer + ":8080/apiprint";
            result = this.CallWebAPI(values, "apiprint", "Cut", out jsonresponsebody);
            return result;
        }
        #endregion

        #region NameValueCollection2String
        /// <summary>
        /// Сериализация содержимого объекта NameValueCollection в строку
        /// </summary>
        /// <returns></returns>
        public string NameValueCollection2String(NameValueCollection aNvc)
        {
            // Builds a log string, not JSON: names quoted, values raw, each followed by a comma,
            // e.g. cash=10 and print=abc give ["cash":10,"print":abc,], and an empty collection
            // gives [].
            string result = "[";
            string value;
            foreach (var item in aNvc)
            {
                // Enumerating a NameValueCollection yields its keys, and the indexer joins several
                // values of one key with commas.
                value = aNvc[item.ToString()];
                result = result + @"""" + item.ToString() + @"""" + ":" + value + ",";   
            }
            result = result + "]";
            return result;
        }
        #endregion

        #region Продажа PC_SaleReceiptWithCharge
        /// <summary>
        /// Продажа/пробитие чека
        /// </summary>
        /// <param name="aCheck"></param>
        /// <returns></returns>
        public int Sale(Check aCheck)
        {
            // A failure before the register answers is not taken for a sale
            int result = -200;
            string requestbody = "";
            double SaleSum = 0;
            string jsonresponsebody = "";
            // Up to 35 retries after the first send, each posting the same values and the same
            // key.
            int attempts = 35;

            //POST /api HTTP/1.1
            //     .....
            //key  = <KEY>
            //print "iffgsgoewagokw[eg[gew] ffoew[fkw[ekoew" - печать
            //sale             -общая сумма чека
            //cash             -сумма наличными в случае пробития
            //bank             -сумма безналичными в случае пробития
            //tara             -сумма тарой в случае пробития
            //credit           -сумма в долг в случае пробития
            //discount         -скидка в нашем случае DiscountOnCheck

            //curl --data "key=1234567&print=test1&test2&test3&sale=1000"  http://10.50.20.16:8080/api

            NameValueCollection values = new NameValueCollection();

            try
            {
                // Net sum = check total minus item discounts minus the check discount, e.g. 1000 -
                // 50 - 20 = 930; the same SaleSum later feeds the counters.
                SaleSum = aCheck.TotalCheckSum;
                //Из evotor продажи передаются с учетом скидки/наценки, поэтому учтем на всякий случай
                SaleSum = SaleSum - aCheck.DiscountTotalSum();
                SaleSum = SaleSum - aCheck.DiscountOnCheck;

                // ToString follows the current culture, so a comma decimal separator becomes a
                // dot: 930,5 is sent as 930.5.
                string a = SaleSum.ToString();
                a = a.Replace(",", ".");
                values["sale"] = a;

                // Tender fields are sent only when non-zero, so a cash-only check carries cash and
                // no bank, tara or credit field.
                if (aCheck.Sum1 != 0) //наличные
                {
                    values["cash"] = aCheck.Sum1.ToString().Replace(",", ".");
                }
                if (aCheck.Sum2 != 0)//безнал
                {
                    values["bank"] = aCheck.Sum2.ToString().Replace(",", ".");
                }
                if (aCheck.Sum3 != 0)//тара
                {
                    values["tara"] = aCheck.Sum3.ToString().Replace(",", ".");
                }
                if (aCheck.Sum4 != 0)//в долг
                {
                    values["credit"] = aCheck.Sum4.ToString().Replace(",", ".");
                }
                
                // Text mode sends the printable receipt; JSON mode sends the item list as itemdata
                // and adds the text only for the POS type tested here when the text contains литр.
                if (!GB.Settings.IKKMPrintJSON)
                {
                    values["print"] = aCheck.StringForPrint;
                    GB.IKKMLogger("Sale print =" + aCheck.StringForPrint);
                }
                else
                {
                    requestbody = CreateJSONCheck(aCheck);
                    values["itemdata"] = requestbody;
                    if (GB.Settings.POSType=="IT Oil" && aCheck.StringForPrint.IndexOf("литр")>=0)
                    {
                        values["print"] = aCheck.StringForPrint;
                    }
                    GB.IKKMLogger("itemdata=" + requestbody);
                }


                // The key is added after the payload and is reused unchanged by every retry below.
                values["key"] = this.CurrentKEYInt.ToString();
                string qstring = @"http://" + IKKMServer + ":8080/api";
                
                GB.StartWatch("SALE SEND TO iKKM.");

                result = CallWebAPI(values, "api", "CloseCheck(Sale)", out jsonresponsebody);
                for (int i = 0; i < attempts; i++)
                {
                    Application.DoEvents();
                    // -13, -10 and any result of 0 or more stop the retries; every other negative
                    // code, including -300 and -200 from CallWebAPI, is sent again.
                    if (result == -13 || result == -10 || result >= 0)
                    {
                        break;
                    }
                    else
                    {
                        result = CallWebAPI(values, "api", "CloseCheck(Sale)", out jsonresponsebody);
                    }
                }
                GB.StopWatch();

                // A result of 0 or more is both success and the next key; the returns and cash
                // operations below need a result above 0.
                if (result >= 0)
                {
                    GB.Settings.GlobaDocCounter += 1;
                    this.CurrentKEYInt = result;
                    GB.Settings.WebApiKEY = result;

                    // Local counters are updated only after the register accepted the check; sales
                    // grow by the net sum and cash on hand by its cash part, while card, container
                    // and credit tenders go to their own counters.
                    GB.ECRStatus.CR[185] += (decimal)aCheck.DiscountTotalSum();
                    GB.ECRStatus.CR[193] += (decimal)SaleSum;
                    // Example: SaleSum 930 with 300 by bank and no other tenders adds 630 to
                    // counter 241.
                    GB.ECRStatus.CR[241] += (decimal)(SaleSum - aCheck.Sum2 - aCheck.Sum3 - aCheck.Sum4);
                    GB.ECRStatus.CR[197] += (decimal)aCheck.Sum2;
                    GB.ECRStatus.CR[201] += (decimal)aCheck.Sum3;
                    GB.ECRStatus.CR[205] += (decimal)aCheck.Sum4;
                    GB.Settings.SaveIniFile();
                }

                return result;
            }
            catch (WebException wex)
            {
                var responsebody = new StreamReader(wex.Response.GetResponseStream()).ReadToEnd();
                result = Convert.ToInt32(responsebody);
                GB.IKKMLogger("Sale ошибка=" + IKKMErrors.Error(result));
                return result;
            }
            catch (Exception ex)
            {
                // Returns the last result reached, or -200 if the failure came before the first
                // call.
                GB.IKKMLogger("Sale ошибка=" + ex.Message);
                return result;
            }
        }
        #endregion

        #region "Buy"
        /// <summary>
        /// Records a purchase: buy and cash both carry the full total, not reduced by discounts,
        /// and a result of 0 or more becomes the next key.
        /// </summary>
        public int Buy(Check aCheck)
        {
            int result = 0;
            string requestbody = "";
            string jsonresponsebody = "";

            NameValueCollection values = new NameValueCollection();
            string a = aCheck.TotalCheckSum.ToString();
            a = a.Replace(",", ".");

            values["buy"] = a;
            values["cash"] = a;

            // Here text and itemdata are alternatives, while SaleReturn and BuyReturn always send
            // the text.
            if (!GB.Settings.IKKMPrintJSON)
            {
                values["print"] = aCheck.StringForPrint;
            }
            else
            {
                requestbody = CreateJSONCheck(aCheck);
                values["itemdata"] = requestbody;
            }

            values["key"] = this.CurrentKEYInt.ToString();
            result = this.CallWebAPI(values, "api", "Buy", out jsonresponsebody);
            if (result >= 0)
            {
                GB.Settings.GlobaDocCounter += 1;
                this.CurrentKEYInt = result;
                GB.Settings.WebApiKEY = result;

                // The full total goes to counter 194 without subtracting discounts, unlike Sale.
                GB.ECRStatus.CR[194] += (decimal)aCheck.TotalCheckSum;
                // A purchase takes its cash part out of the running cash counter 241.
                GB.ECRStatus.CR[241] -= (decimal)(aCheck.TotalCheckSum - aCheck.Sum2 - aCheck.Sum3 - aCheck.Sum4);
                // Example for 241 above: total 500 with Sum2 = 100 and no container or credit
                // subtracts 400.
                GB.ECRStatus.CR[198] += (decimal)aCheck.Sum2;
                GB.ECRStatus.CR[202] += (decimal)aCheck.Sum3;
                GB.ECRStatus.CR[206] += (decimal)aCheck.Sum4;
                GB.Settings.SaveIniFile();
            }
            return result;
        }
        #endregion

        #region "SaleReturn"
        /// <summary>
        /// Returns a sale: the total goes in saleReturn, each non-zero tender in its own field, and
        /// the print text is always sent.
        /// </summary>
        public int SaleReturn(Check aCheck)
        {
            int result = 0;
            string requestbody = "";
            string jsonresponsebody = "";

            NameValueCollection values = new NameValueCollection();
            string a = aCheck.TotalCheckSum.ToString();
            a = a.Replace(",", ".");

            values["saleReturn"] = a;
            if (aCheck.Sum1 != 0) //наличные
            {
                values["cash"] = aCheck.Sum1.ToString().Replace(",", ".");
            }
            if (aCheck.Sum2 != 0)//безнал
            {
                values["bank"] = aCheck.Sum2.ToString().Replace(",", ".");
            }
            if (aCheck.Sum3 != 0)//тара
            {
                values["tara"] = aCheck.Sum3.ToString().Replace(",", ".");
            }
            if (aCheck.Sum4 != 0)//в долг
            {
                values["credit"] = aCheck.Sum4.ToString().Replace(",", ".");
            }
            values["print"] = aCheck.StringForPrint;

            // JSON mode adds itemdata next to the text rather than replacing it.
            if (GB.Settings.IKKMPrintJSON)
            {
                requestbody = CreateJSONCheck(aCheck);
                values["itemdata"] = requestbody;
                GB.IKKMLogger("saleReturn itemdata=" + requestbody);
            }

            // The values are logged before the key is added, so the key is not part of this log
            // line.
            GB.IKKMLogger("saleReturn _values=" + NameValueCollection2String(values));
            values["key"] = this.CurrentKEYInt.ToString();
            result = this.CallWebAPI(values, "api", "saleReturn", out jsonresponsebody);
            // Only a result above 0 counts as success; 0 leaves the key, counters and settings
            // unchanged.
            if (result > 0)
            {
                GB.Settings.GlobaDocCounter += 1;
                this.CurrentKEYInt = result;
                GB.Settings.WebApiKEY = result;

                GB.ECRStatus.CR[195] += (decimal)aCheck.TotalCheckSum;
                // A sale return takes its cash part out of the running cash counter 241.
                GB.ECRStatus.CR[241] -= (decimal)(aCheck.TotalCheckSum - aCheck.Sum2 - aCheck.Sum3 - aCheck.Sum4);
                GB.ECRStatus.CR[199] += (decimal)aCheck.Sum2;
                GB.ECRStatus.CR[203] += (decimal)aCheck.Sum3;
                GB.ECRStatus.CR[207] += (decimal)aCheck.Sum4;
                GB.Settings.SaveIniFile();
            }
            return result;
        }
        #endregion

        #region "BuyReturn"
        /// <summary>
        /// Same request shape as Buy, with the total in buyReturn and cash, the text always sent
        /// and itemdata added in JSON mode; a result above 0 rotates the key and counts the
        /// document, but no CR counter changes.
        /// </summary>
        public int BuyReturn(Check aCheck)
        {
            int result = 0;
            string requestbody = "";
            string jsonresponsebody = "";
            NameValueCollection values = new NameValueCollection();

            string a = aCheck.TotalCheckSum.ToString();
            a = a.Replace(",", ".");

            values["buyReturn"] = a;
            values["cash"] = a;
            values["print"] = aCheck.StringForPrint;

            if (GB.Settings.IKKMPrintJSON)
            {
                requestbody = CreateJSONCheck(aCheck);
                values["itemdata"] = requestbody;
            }

            values["key"] = this.CurrentKEYInt.ToString();
            result = this.CallWebAPI(values, "api", "buyReturn", out jsonresponsebody);
            if (result > 0)
            {
                GB.Settings.GlobaDocCounter += 1;
                this.CurrentKEYInt = result;
                GB.Settings.WebApiKEY = result;
                GB.Settings.SaveIniFile();
            }
            return result;
        }
        #endregion

        #region "Внесение"
        /// <summary>
        /// Deposits cash through apideposit; on a result above 0 the sum is added to counter 242
        /// and to running cash 241, and GB.PrintCashRegistr runs before the settings are saved.
        /// </summary>
        public int CashIncome(double aCashIncomeSum)
        {
            int result = 0;
            string jsonresponsebody = "";
            NameValueCollection values = new NameValueCollection();
            // Dot decimal as in Sale: 1500,25 is sent as 1500.25.
            values["cash"] = aCashIncomeSum.ToString().Replace(",", ".");
            values["key"] = this.CurrentKEYInt.ToString();
            result = this.CallWebAPI(values, "apideposit", "CashIncome", out jsonresponsebody);
            if (result > 0)
            {
                GB.Settings.GlobaDocCounter += 1;
                this.CurrentKEYInt = result;
                GB.Settings.WebApiKEY = result;

                GB.ECRStatus.CR[242] += (decimal)aCashIncomeSum;
                GB.ECRStatus.CR[241] += (decimal)aCashIncomeSum;
                GB.PrintCashRegistr();
                GB.Settings.SaveIniFile();
            }
            return result;
        }
        #endregion

        #region "Выплата"
        /// <summary>
        /// Mirror of CashIncome through apiwithdraw: counter 243 grows and 241 shrinks by the sum;
        /// CashOutcomeBeforZ passes the whole cashWeHave here.
        /// </summary>
        public int CashOutcome(double aCashOutcomeSum)
        {
            int result = 0;
            string jsonresponsebody = "";
            NameValueCollection values = new NameValueCollection();
            values["cash"] = aCashOutcomeSum.ToString().Replace(",", ".");
            values["key"] = this.CurrentKEYInt.ToString();
            result = this.CallWebAPI(values, "apiwithdraw", "CashOutcome", out jsonresponsebody);
            if (result > 0)
            {
                GB.Settings.GlobaDocCounter += 1;
                this.CurrentKEYInt = result;
                GB.Settings.WebApiKEY = result;
                GB.ECRStatus.CR[243] += (decimal)aCashOutcomeSum;
                GB.ECRStatus.CR[241] -= (decimal)aCashOutcomeSum;
                GB.PrintCashRegistr();
                GB.Settings.SaveIniFile();
            }
            return result;

        }
        #endregion

        #region json1
        /// <summary>
        /// Turns the dtOrder rows into an indented JSON array of item and discount objects for the
        /// itemdata field; a null or empty table yields [].
        /// </summary>
        public string CreateJSONCheck(Check aCheck)
        {
            var strWriter = new StringBuilder();
            var output = new StringWriter(strWriter);

            string itemName = "";
            double itemQty = 0;
            double itemPrice = 0;
            double itemSum = 0;

            JsonWriter writter = new JsonTextWriter(output);
            try
            {
                writter.Formatting = Newtonsoft.Json.Formatting.Indented;
                writter.WriteStartArray();
                if (aCheck.dtOrder != null && aCheck.dtOrder.Rows.Count > 0)
                {
                    foreach (DataRow drOrderItem in aCheck.dtOrder.Rows)
                    {
                        // Columns are read by their Russian captions; a table missing one of them
                        // throws ArgumentException, which is logged and rethrown below.
                        itemName = drOrderItem["Наименование"].ToString();
                        itemQty = Try2Double(drOrderItem["Количество"].ToString());
                        itemPrice = Try2Double(drOrderItem["Цена"].ToString());
                        itemSum = Try2Double(drOrderItem["Сумма"].ToString());

                        // Only rows whose Вид is exactly ТОВАР become items; every other row is
                        // written as a discount carrying only its Сумма.
                        if (drOrderItem["Вид"].ToString() == "ТОВАР")
                        {
                            AddCheckItem(writter, itemName, itemPrice, itemQty, itemSum);
                        }
                        else
                        {
                            AddDiscountItem(writter, itemName, itemSum);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GB.IKKMLogger("iKKM.CreateJSONCheck ошибка=" + ex.Message);
                throw ex;
            }
            // WriteEnd closes the array opened above and is reached only when no exception was
            // thrown.
            writter.WriteEnd();
            return strWriter.ToString();
        }

        /// <summary>
        /// Unparsable or empty text gives 0, since TryParse sets the out value to 0; parsing
        /// follows the current culture.
        /// </summary>
        private double Try2Double(string aValue)
        { 
            double result = 0;
            Double.TryParse(aValue, out result);
            return result;
        }

        /// <summary>
        /// Writes name, price, qty and sum, the numbers as dot-decimal strings, e.g. price 12.5,
        /// qty 2 and sum 25 become "12.5", "2" and "25".
        /// </summary>
        public void AddCheckItem(JsonWriter aWriter, string aName, double aPrice, double aQty, double aSum)
        {
            aWriter.WriteStartObject();
            aWriter.WritePropertyName("name");
            aWriter.WriteValue(aName);
            aWriter.WritePropertyName("price");
            aWriter.WriteValue(aPrice.ToString().Replace(",","."));
            aWriter.WritePropertyName("qty");
            aWriter.WriteValue(aQty.ToString().Replace(",", "."));
            aWriter.WritePropertyName("sum");
            aWriter.WriteValue(aSum.ToString().Replace(",", "."));
            aWriter.WriteEndObject();
        }

        /// <summary>
        /// Writes only name and discount, the sum as a dot-decimal string; no price or quantity is
        /// sent for these rows.
        /// </summary>
        public void AddDiscountItem(JsonWriter aWriter, string aName, double aSum)
        {
            aWriter.WriteStartObject();
            aWriter.WritePropertyName("name");
            aWriter.WriteValue(aName);
            aWriter.WritePropertyName("discount");
            aWriter.WriteValue(aSum.ToString().Replace(",", "."));
            aWriter.WriteEndObject();
        }

        /// <summary>
        /// Не работает, нет документации JSON API как добавлять скидки
        /// </summary>
        /// <param name="aWriter"></param>
        /// <param name="aCheck"></param>
        public void AddDiscountSection(JsonWriter aWriter, Check aCheck)
        {
            foreach (var item in aCheck.DiscountList)
            {
            }
        }
        #endregion

        #region "Проверка связи с ККМ"
        /// <summary>
        /// Pings with ApiCheck and repeats up to 10 more times, only while the result is -2, -6 or
        /// -300, logging each retried code and never pausing.
        /// </summary>
        public int TryCheckIKKMConnection()
        {
            int result;
            int attempts = 10;
            GB.StartWatch("TryCheckIKKMConnection");
            result = ApiCheck("TryCheckIKKMConnection");

            for (int i = 0; i < attempts; i++)
            {
                if (result == -2 || result == -6 || result == -300)
                {
                    GB.IKKMLogger("TryCheckIKKMConnection result = " + result);
                    result = ApiCheck("TryCheckIKKMConnection");
                }
                else
                {
                    break;
                }
            }
            GB.StopWatch();
            return result;
        }
        #endregion

        #region "LoadStartData"
        /// <summary>
        /// Считывание данных с ККМ
        /// </summary>
        /// <returns></returns>
        public int LoadStartData()
        {
            int result = 0;
            // A fresh IKKM gets server and key from GB.Settings; its GetInfo publishes to
            // GB.IKKMInfo and reloads shift state, while this instance's IKKMInfo stays as it was.
            var aIKKS = new COM2IKKM.IKKM();
            aIKKS.IKKMServer = GB.Settings.IKKMServer;
            aIKKS.CurrentKEYInt = GB.Settings.WebApiKEY; 
            result = aIKKS.GetInfo();

            return result;
        }

        /// <summary>
        /// Получение данных с ККМ
        /// </summary>
        /// <returns></returns>
        public int TryGetInfo()
        {
            int result;
            int attempts = 25;

            GB.StartWatch("TryGetInfo");
            System.Windows.Forms.Application.DoEvents();
            result = GetInfo();
            for (int i = 0; i < attempts; i++)
            {
                // The one-second sleep comes before the check, so even a first-call success
                // returns about a second later, and 25 failures block the calling thread for at
                // least 25 seconds.
                System.Threading.Thread.Sleep(1000);
                System.Windows.Forms.Application.DoEvents();
                if (result >= 0)
                {
                    break;
                }
                else
                {
                    result = this.GetInfo();
                }
            }
            GB.StopWatch();

            return result;
        }

        /// <summary>
        /// Получение данных с ККМ
        /// </summary>
        /// <returns></returns>
        public int GetInfo()
        {
            int result = 0;
            string jsonresponse = "";

            NameValueCollection values = new NameValueCollection();
            values["key"] = this.CurrentKEYInt.ToString();
            // On success the reply must be the JSON body, which CallWebAPI returns as result 0
            // with the text in jsonresponse.
            string bbbb = @"apicheck/getInfo";

            result = this.CallWebAPI(values, bbbb, "", out jsonresponse);
            if (result >= 0)
            {
                // IKKMInfo is replaced only on success; a failed call keeps the previous info for
                // the getters.
                IKKMInfo = JObject.Parse(jsonresponse);
                GB.IKKMInfo = this.IKKMInfo;
                GB.LoadShiftState();
            }

            return result;
        }
        #endregion

        #region "GetInfo Minimum"
        /// <summary>
        /// Получение данных с ККМ
        /// </summary>
        /// <returns></returns>
        public int TryGetInfoMinimum()
        {
            int result;
            int attempts = 25;

            // Server and key are reloaded from settings first, so values written to GB.Settings
            // since construction are used.
            IKKMServer = GB.Settings.IKKMServer;
            CurrentKEYInt = GB.Settings.WebApiKEY;

            System.Windows.Forms.Application.DoEvents();
            result = GetInfoMinimum();
            // Up to 25 retries while negative, with no pause and no stopwatch.
            for (int i = 0; i < attempts; i++)
            {
                System.Windows.Forms.Application.DoEvents();
                if (result >= 0)
                {
                    break;
                }
                else
                {
                    result = GetInfoMinimum();
                }
            }

            return result;
        }

        /// <summary>
        /// Получение данных с ККМ, значения в минимальном обьеме
        /// </summary>
        /// <returns></returns>
        public int GetInfoMinimum()
        {
            int result = 0;
            string responsebody = "";

            try
            {
                NameValueCollection values = new NameValueCollection();
                values["key"] = this.CurrentKEYInt.ToString();
                // The whole reply is parsed as JSON into IKKMInfoShort, and 0 is returned on
                // success.
                values["show"] = "minimum";
                string qstring = @"http://" + IKKMServer + ":8080/apicheck/getInfo";
                
                // Posts directly instead of through CallWebAPI, so a numeric body is not taken as
                // a code: JObject.Parse rejects it and the general handler returns -200.
                byte[] responsebytes = this._client.UploadValues(qstring, values);
                var responsetext = Encoding.Default.GetString(responsebytes); 
                IKKMInfoShort = JObject.Parse(responsetext);
                
                return result;
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                {
                    responsebody = new StreamReader(wex.Response.GetResponseStream()).ReadToEnd();
                    if (!Int32.TryParse(responsebody, out result))
                        result = -200;
                    GB.IKKMLogger("GetInfoMinimum веб ошибка=" + result.ToString() + " " + IKKMErrors.Error(result));
                    return result;
                }
                else
                {
                    GB.IKKMLogger("GetInfoMinimum ошибка=" + wex.Status.ToString() + " " + wex.Message);
                }

                if (wex.Status == WebExceptionStatus.ConnectFailure)
                {
                    return -300;
                }
                else
                {
                    return -200;
                }
            }
            catch (Exception ex)
            {
                GB.IKKMLogger("GetInfoMinimum ошибка=" + ex.Message);
                // Non-web errors, including a body that is not a JSON object, give -200 here,
                // where CallWebAPI gives -300.
                result = -200;
                return result;
            }
        }

        /// <summary>
        /// Номер последнего чека в смене
        /// </summary>
        /// <returns></returns>
        public UInt16 GetlastClosedChequeId_WithGet()
        {
            string lastClosedChequeId = "";
            UInt16 retval = 0;
            // The short info is fetched once if it was never loaded; a failed fetch leaves it null
            // and 0 is returned.
            if (IKKMInfoShort == null)
            {
                GetInfoMinimum();
            }
            if (IKKMInfoShort == null)
            {
                GB.IKKMLogger("GetlastClosedChequeId ошибка= Невозможно считать детальную информацию о iKKM.");
                return 0;
            }
            
            // A missing lastClosedChequeId property throws NullReferenceException, which is not
            // caught here.
            lastClosedChequeId = IKKMInfoShort["lastClosedChequeId"].ToString();
            // Values above 65535 keep their low 16 bits, as in GetlastClosedChequeId.
            retval = (UInt16)Convert.ToInt64(lastClosedChequeId);
            
            return retval;
        }

        /// <summary>
        /// Pings until ApiCheck returns 0 or more, sleeping aSleepSeconds before each of up to 25
        /// retries, e.g. 2 seconds gives at most 50 seconds of waiting; 0 retries with no pause.
        /// </summary>
        public int TryCheckIKKMConnectionSleep(int aSleepSeconds)
        {
            int result;
            int attempts = 25;

            GB.StartWatch("TryCheckIKKMConnectionSleep");
            result = ApiCheck("TryCheckIKKMConnectionSleep");

            for (int i = 0; i < attempts; i++)
            {
                if (result >= 0)
                {
                    break;
                }
                else
                {
                    System.Threading.Thread.Sleep(aSleepSeconds*1000);   
                    result = ApiCheck("TryCheckIKKMConnectionSleep");
                }                
            }
            GB.StopWatch();
            return result;            
        }
        #endregion

        #region "XReport"
        /// <summary>
        /// Counts the document only on a result of 0 or more but saves settings either way, then
        /// waits for the register, reloads shift and full info, and returns TryGetInfo's result
        /// instead of the report's own code.
        /// </summary>
        public int PrintXReport()
        {
            int result;
            string jsonresponsebody = "";

            NameValueCollection values = new NameValueCollection();
            values["key"] = this.CurrentKEYInt.ToString();
            result = this.CallWebAPI(values, "apixreport", "PrintXReport", out jsonresponsebody);
            if (result >= 0)
            {
                GB.Settings.GlobaDocCounter += 1;
            }
            GB.Settings.SaveIniFile();
            result = this.TryCheckIKKMConnectionSleep(2);
            result = this.TryGetCurrentShiftInfo();
            result = this.TryGetInfo();

            return result;
        }
        #endregion

        #region "ZReport"
        public int PrintZReport()
        {
            int result;
            string jsonresponsebody = "";

            // When configured, the cash on hand is withdrawn before the Z report; that result is
            // overwritten by the report call.
            if (GB.Settings.CashOutBeforZ)
            {
                result = this.CashOutcomeBeforZ();
            }

            NameValueCollection values = new NameValueCollection();
            values["key"] = this.CurrentKEYInt.ToString();

            result = this.CallWebAPI(values, "apizreport", "PrintZReport", out jsonresponsebody);
            if (result >= 0)
            {
                GB.Settings.GlobaDocCounter += 1;
            }
            GB.Settings.SaveIniFile();
            // After the report the register is polled at one-second intervals, then shift and full
            // info are reloaded, and TryGetInfo's result is returned.
            result = this.TryCheckIKKMConnectionSleep(1);
            result = this.TryGetCurrentShiftInfo();
            result = this.TryGetInfo();

            // The state text from GB.ShowFRState is only logged.
            string o = GB.ShowFRState();
            GB.IKKMLogger("PrintZReport value=" + o);
            return result;
        }

        public int CashOutcomeBeforZ()
        {
            int attempts = 10;
            int result = 0;
            double cashWeHave = 0;

            // With the option off it returns 0 without sending anything.
            if (!GB.Settings.CashOutBeforZ)
            {
                return 0;
            }
            // If TryGetInfo fails, its negative code is returned and nothing is withdrawn.
            result = this.TryGetInfo();
            if (result >= 0)
            {
                cashWeHave = GB.GetInfoValueDouble("cashWeHave");
                result = this.CashOutcome(cashWeHave);
                // Up to 10 retries while negative; CashOutcome's own success test is above 0, but
                // a 0 here also ends the loop.
                for (int i = 0; i < attempts; i++)
                {
                    if (result >= 0)
                    {
                        break;
                    }
                    else
                    {
                        result = this.CashOutcome(cashWeHave);
                    }
                }

            }
            return result;
        }
        #endregion

        #region "Reboot, Update"
        /// <summary>
        /// Sends the reboot request under apimanage, then follows PrintXReport's sequence: document
        /// counted on 0 or more, settings saved, wait with 2-second pauses, shift and full info
        /// reloaded, TryGetInfo's result returned.
        /// </summary>
        public int Reboot()
        {
            int result;
            string jsonresponsebody = "";
            NameValueCollection values = new NameValueCollection();
            values["key"] = this.CurrentKEYInt.ToString();
            result = this.CallWebAPI(values, "/apimanage/?doReboot=true", "Reboot", out jsonresponsebody);
            if (result >= 0)
            {
                GB.Settings.GlobaDocCounter += 1;
            }
            GB.Settings.SaveIniFile();
            result = this.TryCheckIKKMConnectionSleep(2);
            result = this.TryGetCurrentShiftInfo();
            result = this.TryGetInfo();
            return result;
        }

        /// <summary>
        /// Same sequence as Reboot, with doUpdate in the query string.
        /// </summary>
        public int Update()
        {
            int result;
            string jsonresponsebody = "";
            NameValueCollection values = new NameValueCollection();
            values["key"] = this.CurrentKEYInt.ToString();
            result = this.CallWebAPI(values, "/apimanage/?doUpdate=true", "Update", out jsonresponsebody);
            if (result >= 0)
            {
                GB.Settings.GlobaDocCounter += 1;
            }
            GB.Settings.SaveIniFile();
            result = this.TryCheckIKKMConnectionSleep(2);
            result = this.TryGetCurrentShiftInfo();
            result = this.TryGetInfo();
            return result;
        }
        #endregion

        #region "CurrentShiftInfo"
        public int TryGetCurrentShiftInfo()
        {
            int result;
            int attempts = 25;
            GB.StartWatch("TryGetCurrentShiftInfo");
            System.Windows.Forms.Application.DoEvents();
            result = GetCurrentShiftInfo();
            // All 25 iterations run, but a call is made only while the result is negative, each
            // after a one-second sleep; once the result reaches 0 the remaining iterations do
            // nothing.
            for (int i = 0; i < attempts; i++)
            {
                if (result < 0)
                {
                    System.Threading.Thread.Sleep(1000);
                    System.Windows.Forms.Application.DoEvents();
                    result = GetCurrentShiftInfo();
                }
            }
            GB.StopWatch();
            return result;
        }

        public int GetCurrentShiftInfo()
        {
            int result = 0;
            string jsonresponsebody = "";
            NameValueCollection values = new NameValueCollection();
            values["key"] = this.CurrentKEYInt.ToString();
            string bbbb = @"dump/table/shifts/0/report";
            result = this.CallWebAPI(values, bbbb, "GetCurrentShiftInfo", out jsonresponsebody);
            // TestJsonError alone decides the result: an empty or numeric reply fails to parse and
            // gives -1, as does a reply with an auth property, and CallWebAPI's code is discarded.
            result = TestJsonError(jsonresponsebody);
            if (result >= 0)
            {
                // On success the report is stored here and in GB before GB.LoadCashRegister runs.
                IKKMCurrentShiftInfo = JObject.Parse(jsonresponsebody);
                GB.IKKMCurrentShiftInfo = this.IKKMCurrentShiftInfo;
                GB.LoadCashRegister();
            }
            return result;
        }

        /// <summary>
        /// Returns 0 for a JSON object without an auth property and -1 for one with it or for text
        /// JObject.Parse rejects, e.g. "" or "5".
        /// </summary>
        public int TestJsonError(string aJsonResult)
        {
            JObject obj = null;

            try
            {
                obj = JObject.Parse(aJsonResult);
                JProperty a = obj.Property("auth");
                if (a!=null)
                {
                    return RETV_INCORRECT_WAK;//-1 Неправильный WAK
                }
                else
                {
                    return RETV_OK;
                }
            }
            catch (Exception)
            {
                return RETV_INCORRECT_WAK;//-1 Неправильный WAK
            }
        }
        #endregion
        
        #region "GetInfo Senious"

        /// <summary>
        /// Время открытия смены (для контроля max открытия в 24 часа)
        /// Это  время обновления ФР (timeEthalon-timeFR)
        /// </summary>
        /// <returns></returns>
        public decimal GetShiftOpenedMinutes()
        {
            decimal retval = 0;
            string val = "";
            try
            {
                // With no info loaded it returns 0 without a request; a missing token or
                // unparsable value is logged and also gives 0.
                if (IKKMInfo != null)
                {
                    val = IKKMInfo.SelectToken("shiftOpenedMinutes").ToString();
                    // decimal.Parse follows the current culture.
                    retval = decimal.Parse(val);
                }
                return retval;
            }
            catch (Exception ex)
            {
                GB.IKKMLogger("GetShiftOpenedMinutes error=" + ex.Message);
                retval = 0;
            }
            return retval;
        }

        public int cashWeHave()
        {
            // No null check: with IKKMInfo null, a missing property or a non-integer value such as
            // 12.5, this throws.
            string cwh = IKKMInfo["cashWeHave"].ToString();
            return Convert.ToInt32(cwh);
        }

        /// <summary>
        /// Заводской номер iKKM
        /// </summary>
        /// <returns></returns>
        public string GetSerialNumber()
        {
            string retval = "";
            // Returns an empty string until GetInfo has loaded info; loaded info without
            // factorySerialNumber throws.
            if (IKKMInfo != null)
            {
                retval = IKKMInfo["factorySerialNumber"].ToString();
            }
            
            return retval;
        }

        /// <summary>
        /// Текущий номер смены
        /// </summary>
        /// <returns></returns>
        public UInt16 GetCurrentShiftID()
        {
            UInt16 retval = 0;
            if (IKKMInfo != null)
            {
                string val = IKKMInfo["currentShiftID"].ToString();
                // Convert.ToUInt16 throws OverflowException above 65535 and FormatException for
                // non-numeric text; 0 comes back only when no info is loaded.
                retval = Convert.ToUInt16(val);    
            }
            return retval;
        }

        /// <summary>
        /// Номер последнего чека в смене
        /// </summary>
        /// <returns></returns>
        public UInt16 GetlastClosedChequeId()
        {
            string lastClosedChequeId = "";
            UInt16 retval = 0;
            int i = 0;
            if (IKKMInfo != null)
            {
                lastClosedChequeId = IKKMInfo["lastClosedChequeId"].ToString();
                // Convert.ToInt32 throws for text that is not an integer in int range.
                i = Convert.ToInt32(lastClosedChequeId);
                // Values of 65535 or more wrap modulo 0x10000, e.g. 65535 stays 65535 and 65536
                // gives 0.
                if (i >= 65535)
                {
                    retval = Convert.ToUInt16(i % 0x10000);
                }
                else
                {
                    retval = (UInt16)i;
                }
            }
            return retval;
        }

        /// <summary>
        /// Номер последнего чека в смене, в кратком варианте
        /// </summary>
        /// <returns></returns>
        public UInt16 GetlastClosedChequeIdShort()
        {
            string lastClosedChequeId = "";
            UInt16 retval = 0;
            // Reads the short info without fetching it, returning 0 if GetInfoMinimum never
            // succeeded.
            if (IKKMInfoShort != null)
            {
                lastClosedChequeId = IKKMInfoShort["lastClosedChequeId"].ToString();
                // Unlike the other two readers this one does not wrap: a value above 65535 throws
                // OverflowException.
                retval = Convert.ToUInt16(lastClosedChequeId);
            }
            return retval;
        }
        #endregion
    }
}
