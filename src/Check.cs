using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace COM2IKKM
{
    /// <summary>
    /// список ошибок
    /// </summary>
    public static class IKKMErrors
    {
        public static String[] _ErrorList;
        static IKKMErrors()
        {
            // Array has 20 slots but only 0..16 are filled; Error() never reads past 16, so slots
            // 17..19 stay null.
            _ErrorList = new String[20];
            _ErrorList[0] = "устройство готово к работе (apicheck, apibank) **";
            _ErrorList[1] = "неверный web-api ключ";
            _ErrorList[2] = "происходит регистрация или банковская операция";
            _ErrorList[3] = "смена привысила 24 часа";
            _ErrorList[4] = "оффлайн период более 72 часов";
            _ErrorList[5] = "низкий заряд батареи ккм";
            _ErrorList[6] = "принтер не готов";
            _ErrorList[7] = "ошибка запроса";
            _ErrorList[8] = "ошибка метода";
            _ErrorList[9] = "ошибка значений параметров";
            _ErrorList[10] = "сумма cash (bank, tara, credit) меньше sale (buy…)";
            _ErrorList[11] = "смена открыта другим кассиром";
            _ErrorList[12] = "значение cash меньше чем расчетная итоговая сумма";
            _ErrorList[13] = "банк или тара или кредит больше чем итоговая сумма (или чек уже оплачен наличностью)";
            _ErrorList[14] = "ошибка налога";
            _ErrorList[15] = "нет наличности в кассе (возврат продажи, покупкка)";
            _ErrorList[16] = "операцию может проводить только старший кассир";
        }

        public static String Error(int aErrorID)
        {
            String BlockedOFD = "ккм заблокирован ОФД";
            String IKKMServiceError = "ошибка iKKM (смотрите журнал событий на iKKM в меню состояние устройства)";

            // Register error codes arrive as zero or negative numbers, so negating gives the
            // lookup index: -9 becomes 9, "parameter value error". A positive code gives a
            // negative index and falls through to the generic message.
            int tIndex = aErrorID*-1;
            if ((tIndex >= 0)
                && (tIndex <= 16))
            {
                return _ErrorList[tIndex];
            }

            // Any code from -100 to -199 maps to the single fiscal data operator block message,
            // whatever the exact value.
            if ((tIndex >= 100)
                && (tIndex <= 199))
            {
                return BlockedOFD;
            }

            if (tIndex == 99)
            {
                return IKKMServiceError;
            }

            return "ккм не работает (проверьте сеть, включен ли режим web-api, итд)";
        }
    }// класс IKKMErrors

    /// <summary>
    /// класс чека
    /// </summary>
    public class Check
    {

        /// <summary>
        /// 255 marks a check whose type has not been set yet; new checks start with it.
        /// </summary>
        public static byte TYPE_UNKNOWN = 255;

        public byte TaxGroup1 = 0;
        public byte TaxGroup2 = 0;
        public byte TaxGroup3 = 0;
        public byte TaxGroup4 = 0;

        /// <summary>
        /// устанвока значений для всех налоговых групп
        /// </summary>
        /// <param name="aTax1">Not applicable</param>
        /// <param name="aTax2">General tax type</param>
        /// <param name="aTax3">Reduced VAT rate</param>
        /// <param name="aTax4">Zero VAT rate</param>
        public void SetTaxGroup(byte aTax1, byte aTax2, byte aTax3, byte aTax4)
        {
            // Groups are stored as given, with no range check.
            TaxGroup1 = aTax1;
            TaxGroup2 = aTax2;
            TaxGroup3 = aTax3;
            TaxGroup4 = aTax4;
        }

        public DataTable dtOrder = new DataTable();
        /// <summary>
        /// тип чека из класса EKKMCheckType
        /// </summary>
        public byte CheckType = Check.TYPE_UNKNOWN;

        /// <summary>
        /// список скидок по позициям
        /// </summary>
        public List<KeyValuePair<String, Double>> DiscountList = new List<KeyValuePair<String, Double>>();
        /// <summary>
        /// скидка на весь чек
        /// </summary>
        public Double DiscountOnCheck = 0;

        /// <summary>
        /// тип документа из CheckPrintState
        /// </summary>
        public CheckPrintState PrintState = CheckPrintState.Unknown;

        /// <summary>
        /// строка со всем содержимым чека для печати на iKKM
        /// </summary>
        public String StringForPrint = "";

        public Double Sum1 = 0;
        public Double Sum2 = 0;
        public Double Sum3 = 0;
        public Double Sum4 = 0;

        private int RowCount = 0;

        /// <summary>
        /// конструктор
        /// </summary>
        public Check()
        {
            // создаем таблицу для заказа
            dtOrder.Columns.Add("ПН", typeof(Int32));             // порядковый номер товара
            dtOrder.Columns.Add("Наименование", typeof(String)); // наименование товара
            dtOrder.Columns.Add("Количество", typeof(Double));    // количество (вес)
            dtOrder.Columns.Add("Цена", typeof(Double));          // цена
            dtOrder.Columns.Add("Сумма", typeof(Double));         // сумма позиции (кол-во * цена)
            dtOrder.Columns.Add("Вид", typeof(String));         //ТОВАР или СКИДКА 
                                                                // первичный ключ PN
            dtOrder.PrimaryKey = new DataColumn[] { dtOrder.Columns["ПН"] };
        }

        /// <summary>
        /// созадёт скидку на какое то название на определенную сумму
        /// </summary>
        /// <param name="aItemName">название на которое будет скидка</param>
        /// <param name="aSum">сумма скидки</param>
        public void AddDiscountPosition(String aItemName, Double aSum)
        {
            // The discount goes both into DiscountList and into the table; DeletePosition removes
            // it from both.
            DiscountList.Add(new KeyValuePair<string, double>(aItemName, aSum));
            DataRow tRow = null;
            tRow = dtOrder.NewRow();
            // инкремент счетчика строк
            RowCount++;
            // RowCount only grows and is shared by goods and discount rows, so numbers stay unique
            // for the primary key even after deletions leave gaps.
            tRow["ПН"] = RowCount;
            tRow["Наименование"] = aItemName;
            // Discount rows leave quantity and price as DBNull, so AssembleString4Print prints
            // them with empty quantity and price fields.
            tRow["Сумма"] = aSum;
            tRow["Вид"] = "СКИДКА";

            dtOrder.Rows.Add(tRow);
            dtOrder.AcceptChanges();
        }

        /// <summary>
        /// возвращает общую сумму скидок
        /// </summary>
        /// <returns></returns>
        public Double DiscountTotalSum()
        {
            // Simple sum of discount values; an empty list gives 0, and DiscountOnCheck is not
            // included.
            Double tResult = 0;
            foreach (var tPair in DiscountList)
            {
                tResult += tPair.Value;
            }
            return tResult;
        }

        /// <summary>
        ///  добавить позицию с расчетом её суммы
        /// </summary>
        /// <param name="aItemName"></param>
        /// <param name="aQuantity"></param>
        /// <param name="aPrice"></param>
        public void AddPosition(String aItemName, Double aQuantity, Double aPrice)
        {
            DataRow tRow = null;
            tRow = dtOrder.NewRow();

            // инкремент счетчика строк
            RowCount++;

            tRow["ПН"] = RowCount;
            tRow["Наименование"] = aItemName;
            tRow["Количество"] = aQuantity;
            tRow["Цена"] = aPrice;
            // Sum is stored unrounded; 0.333 x 3.00 stores 0.999, and rounding happens only in
            // CountTotalSum.
            tRow["Сумма"] = aQuantity * aPrice;
            tRow["Вид"] = "ТОВАР";

            dtOrder.Rows.Add(tRow);
            dtOrder.AcceptChanges();

            // пересчитываем общую сумму заказа
            CountTotalSum();
        }

        /// <summary>
        /// удалить позицию из списка
        /// </summary>
        /// <param name="aItemName"></param>
        public void DeletePosition(String aItemName)
        {
            DataRow[] tRows;
            DataRow rowToDel = null;

            // формирование фильтра для поиска
            String tFilter = "Наименование = '" + (aItemName ?? "").Replace("'", "''") + "'";
            // использование фильтра поиска
            tRows = dtOrder.Select(tFilter);
            if (tRows.Length > 0)
            {
                // Only the first matching row is removed when several positions share a name.
                rowToDel = tRows[0];
                if ((string)rowToDel["Вид"] == "СКИДКА")
                    DiscountList.Remove(new KeyValuePair<string, double>(aItemName, (double)rowToDel["Сумма"]));

                dtOrder.Rows.Remove(rowToDel);
                dtOrder.AcceptChanges();
            }

            // Total is recalculated even when nothing matched, so it always reflects the table as
            // it is.
            CountTotalSum();
        }

        public void FindPosition(String aItemName)
        {
            DataRow[] tRows;
            DataRow rowToFind = null;

            // формирование фильтра для поиска
            String tFilter = "Наименование = '" + (aItemName ?? "").Replace("'", "''") + "'";
            // использование фильтра поиска
            tRows = dtOrder.Select(tFilter);
            if (tRows.Length > 0)
            {
                rowToFind = tRows[0];
                // Writes back the same name it matched on, so the row content does not change.
                rowToFind["Наименование"] = aItemName;
                dtOrder.AcceptChanges();
            }
        }

        public Double TotalCheckSum = 0;
        /// <summary>
        ///  пересчитывает итоговую сумму заказа
        /// </summary>
        public void CountTotalSum()
        {
            TotalCheckSum = 0;
            // An empty table leaves the total at 0.
            if ((dtOrder != null)
                && (dtOrder.Rows.Count > 0))
            {
                foreach (DataRow tRow in dtOrder.Rows)
                {
                    if (tRow["Вид"].ToString() == "ТОВАР")
                    {
                        // Only goods rows count toward the total; discount rows are skipped, so
                        // TotalCheckSum is the sum before discounts. Example: 2 x 10.5 plus a 3.0
                        // discount gives 21.0.
                        TotalCheckSum += (Double)tRow["Сумма"];
                    }
                }
            }
            // Rounded to two places after summing, so float noise from quantity times price does
            // not reach the printed total.
            TotalCheckSum = Math.Round(TotalCheckSum, 2);
        }

        /// <summary>
        /// собирает строку для отдачи на печать по зз из dtOrder
        /// </summary>
        /// <returns></returns>
        public String AssembleString4Print()
        {
            String tResult = "";
            String tRow = "";
            if ((dtOrder != null)
               && (dtOrder.Rows.Count > 0))
            {
                // Rows are printed in table order, goods and discounts mixed as they were added,
                // one per CRLF-terminated line.
                foreach (DataRow tDataRow in dtOrder.Rows)
                {
                    tRow = "";
                    tRow += tDataRow["Наименование"].ToString();
                    // Decimal commas from the current culture are turned into dots for the
                    // register's text format.
                    tRow += "  " + tDataRow["Количество"].ToString().Replace(",", ".");
                    tRow += "x" + tDataRow["Цена"].ToString().Replace(",", ".");
                    tRow += "=" + tDataRow["Сумма"].ToString().Replace(",", ".");
                    tRow += "\r\n";
                    tResult += tRow;
                }
            }
            return tResult;
        }
    }// // класс Check

    public enum CheckPrintState
    {
        Unknown = 0,
        StartHeader = 1,
        StartBody = 2,
        StartFooter = 3
    }

    public enum ShtrihMState
    {
        Start = 0,
        Process = 1, // при любом событии пробуем узнать статус чека
        SendAnswer = 2, // после удачной передачи чека пробуем получить фиск. информацию
        Idle = 3, // после того как цикл заверщен 
        ErrorRead = 4
    }

    public enum PrintBufferType
    {
        NonFiscalStart = 0,
        NonFiscalStop = 1
    }
}//namespace COM2IKKM
