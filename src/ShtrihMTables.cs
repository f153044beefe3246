/*
 * Keeps a local copy of a device's settings tables: for each table number there is a parameter
 * record, a field schema (TableStruct) and a DataTable of cell values, all indexed by table
 * number, with slot 0 left unset by Init. Loading takes two passes over the static serial port in
 * GB.SerialConnector. LoadFromHardWare asks for every field's schema and then builds the
 * DataTables from it; LoadDataFromHardWare then reads each cell and stores it by row number. Each
 * request is a framed message sent by Send2Serial and answered by a frame read in ReadSerial.
 * WaitNAK follows each reply and polls with ENQ until the device answers NAK. The Get/Set
 * accessors address cells by 1-based field number and create missing rows on demand, and the whole
 * copy can be dumped to JSON or serialized and read back.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Windows.Forms;
using Newtonsoft.Json;


namespace COM2IKKM
{
    public class ShtrihMTables
    {
        /// <summary>
        /// Each array is indexed by table number; Init fills slots 1 to 9 and leaves slot 0 null
        /// until Init0.
        /// </summary>
        public ShtrihMTableParam[] TableName = new ShtrihMTableParam[10];
        /// <summary>
        /// Struct[n] holds the field schemas of table n, with field k stored at index k-1.
        /// </summary>
        public TableStruct[] Struct = new TableStruct[10];
        /// <summary>
        /// Data[n] holds one row per device row, found by its НомерСтроки value; every slot stays
        /// null until CreateDataTables or Init0 fills it.
        /// </summary>
        public DataTable[] Data = new DataTable[10];
        /// <summary>
        /// Holds the payload of the last reply frame that passed its check byte; each successful
        /// ReadSerial replaces it.
        /// </summary>
        byte[] LastRcvMessage = new byte[5];

        /// <summary>
        /// Конструктор
        /// </summary>
        public ShtrihMTables()
        {
            Init();
        }


        /// <summary>
        /// Builds a table of field descriptions keyed by ПН. It has no НомерСтроки column, so
        /// findRow and the cell accessors cannot search it.
        /// </summary>
        public DataTable CreateDataTable()
        {
            DataTable tbl = new DataTable();
            tbl.Columns.Add("ПН", typeof(int));
            tbl.Columns.Add("Наименование", typeof(string));
            tbl.Columns.Add("Тип", typeof(string));
            tbl.Columns.Add("ЗначениеСтрока", typeof(string));
            tbl.Columns.Add("ЗначениеЦелое", typeof(int));
            tbl.Columns.Add("Длина", typeof(int));
            DataColumn[] keys =
            { 
                tbl.Columns["ПН"]
            };
            tbl.PrimaryKey = keys;
            return tbl;
        }
        /// <summary>
        /// Registers the nine tables and sizes each schema array to that table's field count, which
        /// equals the last argument given to ShtrihMTableParam for the same table; the schema slots
        /// stay null until SaveFieldSchema fills them.
        /// </summary>
        public void Init()
        {
            TableName[1] = new ShtrihMTableParam("Тип и режим кассы", 1, 1, 44);
            TableName[2] = new ShtrihMTableParam("Пароли кассиров и администраторов", 2, 30, 2);
            TableName[3] = new ShtrihMTableParam("Таблица перевода времени", 3, 20, 4);
            TableName[4] = new ShtrihMTableParam("Текст в чеке", 4, 16, 1);
            TableName[5] = new ShtrihMTableParam("Наименования типов оплаты", 5, 4, 1);
            TableName[6] = new ShtrihMTableParam("Налоговые ставки", 6, 4, 2);
            TableName[7] = new ShtrihMTableParam("Наименование отделов", 7, 16, 1);
            TableName[8] = new ShtrihMTableParam("Настройка шрифтов", 8, 1, 31);
            TableName[9] = new ShtrihMTableParam("Таблица формата чека", 9, 17, 5);

            Struct[1] = new TableStruct(44);
            Struct[2] = new TableStruct(2);
            Struct[3] = new TableStruct(4);
            Struct[4] = new TableStruct(1);
            Struct[5] = new TableStruct(1);
            Struct[6] = new TableStruct(2);
            Struct[7] = new TableStruct(1);
            Struct[8] = new TableStruct(31);
            Struct[9] = new TableStruct(5);
        }

        /// <summary>
        /// Fills slot 0 with a one-field placeholder whose DataTable has only a НомерСтроки column.
        /// It then shrinks all three arrays by one, which drops the slot at the highest index
        /// (table 9 after Init).
        /// </summary>
        public void Init0()
        {
            TableName[0] = new ShtrihMTableParam("Таблица0", 0, 1, 1);
            Struct[0] = new TableStruct(1);
            DataTable tbl = new DataTable();
            Data[0] = tbl;
            tbl.Columns.Add("НомерСтроки", typeof(int));

            tbl.AcceptChanges();

            Array.Resize(ref TableName, TableName.Length - 1);
            Array.Resize(ref Struct, Struct.Length - 1);
            Array.Resize(ref Data, Data.Length - 1);
        }

        /// <summary>
        /// Выгружает в файл массив Табл.Структ
        /// </summary>
        public void Unload2File()
        {
            // The dump is written next to the executable as SMTables.json and overwrites any
            // earlier file.
            string Path = Application.StartupPath;
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);

            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                writer.Formatting = Formatting.Indented;
                int loop_counter = 0;

                // Shape: one object holding a TableStructN array per schema slot, each with
                // {FieldName, Type, Length, Maximum, Minimum} objects, followed by the TableDataN
                // properties from UnloadTables.
                writer.WriteStartObject();
                foreach (TableStruct ts in Struct)
                { //Таб.Структ
                    writer.WritePropertyName("TableStruct" + loop_counter.ToString());
                    writer.WriteStartArray();
                    foreach (FieldSchema fs in ts)
                    { //FieldSchemas
                        // Unfilled schema slots are skipped, so a table whose schema was never
                        // loaded writes an empty array.
                        if (!(fs is null))
                        {
                            writer.WriteStartObject();
                            writer.WritePropertyName("FieldName");
                            writer.WriteValue(fs.FieldName);
                            writer.WritePropertyName("Type");
                            writer.WriteValue(fs.Type);
                            writer.WritePropertyName("Length");
                            writer.WriteValue(fs.Length);
                            writer.WritePropertyName("Maximum");
                            writer.WriteValue(fs.Maximum);
                            writer.WritePropertyName("Minimum");
                            writer.WriteValue(fs.Minimum);
                            writer.WriteEndObject();
                        }
                    }
                    writer.WriteEnd();
                    loop_counter += 1;
                }
                //-------------------Выгрузка таблиц с данными
                UnloadTables(writer);
                writer.WriteEndObject();
                string s = sb.ToString();
                System.IO.File.WriteAllText(Path + "\\SMTables.json", s);
            }

        }

        /// <summary>
        /// Выгружает в файл данные таблиц
        /// </summary>
        public void UnloadTables(JsonWriter writer)
        {
            // Writes each DataTable as a TableDataN property: an array of rows, each row an array
            // of {"Value": text} objects in column order, so column names are not kept. Every cell
            // goes through ToString, so integers become text and DBNull cells become empty
            // strings.
            int loop_counter = 0;
            int row_loop_counter;
            int field_loop_counter;
            // The writer must already be inside an open JSON object, because each table is written
            // as a property.
            foreach (DataTable dt in Data)
            {//Data-массив DataTable
                writer.WritePropertyName("TableData" + loop_counter.ToString());
                writer.WriteStartArray();

                for (row_loop_counter = 0; row_loop_counter < dt.Rows.Count; row_loop_counter++)
                {//rows
                    writer.WriteStartArray();
                    for (field_loop_counter = 0; field_loop_counter < dt.Columns.Count; field_loop_counter++)
                    {//fields
                        writer.WriteStartObject();
                        writer.WritePropertyName("Value");
                        writer.WriteValue(dt.Rows[row_loop_counter][field_loop_counter].ToString());
                        writer.WriteEndObject();
                    }
                    writer.WriteEnd();
                }
                writer.WriteEnd();
                loop_counter += 1;
            }
        }

        /// <summary>
        /// Преобразует строку из Ansi в UTF8
        /// </summary>
        public string toUTF8(string aText)
        {
            // Encodes with Encoding.Default and decodes the same bytes as UTF-8; plain ASCII text
            // comes back unchanged because both map it to the same bytes.
            byte[] bytes = Encoding.Default.GetBytes(aText);
            string msg = Encoding.UTF8.GetString(bytes);
            return msg;
        }

        /// <summary>
        /// GetInt - возвращает целое значение ячейки
        /// </summary>
        public int GetIntValue(int aIndexTable, int aIndexRow, byte aIndexField)
        {
            int res = 0;
            // aIndexField is 1-based, so field 1 reads Struct[t][0], and field 0 gives index -1
            // and throws; the field's name selects the DataTable column.
            FieldSchema FieldSchema = Struct[aIndexTable][aIndexField - 1];

            DataTable dt = Data[aIndexTable];
            DataRow LRow = null;
            // findRow inserts the row if it is absent, so reading an unknown row number also adds
            // an empty row.
            LRow = findRow(dt, aIndexRow);
            // A row created just now by findRow has a DBNull cell, which reads as 0.
            res = LRow.IsNull(FieldSchema.FieldName) ? 0 : Convert.ToInt32(LRow[FieldSchema.FieldName]);
            return res;
        }

        /// <summary>
        /// GetString - возвращает значение строки ячейки
        /// </summary>
        public string GetStringValue(int aIndexTable, int aIndexRow, byte aIndexField)
        {
            string res = "";
            FieldSchema FieldSchema = Struct[aIndexTable][aIndexField - 1];

            DataTable dt = Data[aIndexTable];
            DataRow LRow = null;
            LRow = findRow(dt, aIndexRow);
            // A DBNull cell, as in a row findRow has just made, becomes an empty string; an
            // integer cell becomes its decimal text.
            res = LRow[FieldSchema.FieldName].ToString();
            return res;
        }
        /// <summary>
        /// Устанавливает целое значение ячейки
        /// </summary>
        public void SetIntValue(int aIndexTable, int aIndexRow, byte aIndexField, int aValue)
        {
            FieldSchema FieldSchema = Struct[aIndexTable][aIndexField - 1];
            DataTable dt = Data[aIndexTable];
            DataRow LRow = null;
            LRow = findRow(dt, aIndexRow);
            // AcceptChanges commits the edit, so the table keeps no pending changes after each
            // set.
            LRow[FieldSchema.FieldName] = aValue;
            dt.AcceptChanges();
        }
        public void SetStringValue(int aIndexTable, int aIndexRow, byte aIndexField, string aValue)
        {
            FieldSchema FieldSchema = Struct[aIndexTable][aIndexField - 1];
            DataTable dt = Data[aIndexTable];
            DataRow LRow = null;
            LRow = findRow(dt, aIndexRow);
           // Assigning text to an integer column makes the DataTable convert it, and text that is
           // not a number throws.
           LRow[FieldSchema.FieldName] = aValue;
            dt.AcceptChanges();
        }

        /// <summary>
        /// Stores one loaded cell by column name in row aRowIndex and creates the row if needed;
        /// SaveFieldData picks the overload by the field's type.
        /// </summary>
        private void AddRowTable(DataTable aDataTable, int aRowIndex, string aColumnName, int aDataInt)
        {
            DataRow LRow = null;
            LRow = findRow(aDataTable, aRowIndex);
            LRow[aColumnName] = aDataInt;
            aDataTable.AcceptChanges();
        }
        private void AddRowTable(DataTable aDataTable, int aRowIndex, string aColumnName, string aData)
        {
            DataRow LRow = null;
            LRow = findRow(aDataTable, aRowIndex);
            LRow[aColumnName] = aData;
            aDataTable.AcceptChanges();
        }

        /// <summary>
        /// Находит строку в таблице данных по индексу
        /// Создает когда не найдена
        /// </summary>
        public DataRow findRow(DataTable aDataTable, int aIndexRow)
        {
            DataRow[] LFoundRows;
            DataRow res = null;
            // The filter compares the НомерСтроки column, so the table must have one; tables from
            // CreateDataTables and Init0 do. With the primary key on that column, at most one row
            // can match.
            string LFilter = "НомерСтроки = " + aIndexRow.ToString();
            LFoundRows = aDataTable.Select(LFilter);
            if (LFoundRows.Length > 0)
            {
                res = LFoundRows[0];
            }
            else
            {
                // A new row has only its number set; every other cell stays DBNull until written.
                res = aDataTable.NewRow();
                res["НомерСтроки"] = aIndexRow;
                aDataTable.Rows.Add(res);
                // Committing right away leaves the added row Unchanged, like the rows the setters
                // commit.
                aDataTable.AcceptChanges();
            }
            return res;
        }

        public FieldSchema GetFieldSchema(int aIndexTable, int aColumn)
        {
            // Unlike the Get/Set accessors, aColumn is 0-based here: column 0 is field 1.
            FieldSchema res = Struct[aIndexTable][aColumn];
            return res;
        }

        public void SaveToFile()
        {
            string Path = Application.StartupPath;

            // Json.NET serializes the public fields TableName, Struct and Data; LastRcvMessage is
            // private and is left out.
            string output = JsonConvert.SerializeObject(this);

            // The file lives next to the executable as ShtrihTables.json and is overwritten on
            // every save.
            System.IO.File.WriteAllText(Path + "\\ShtrihTables.json", output);


        }

        public ShtrihMTables LoadIniFile()
        {
            string Path = Application.StartupPath;
            string s = "";
            // When the file does not exist yet, the current in-memory state is written first and
            // then read back.
            if (!(System.IO.File.Exists(Path + "\\ShtrihTables.json")))
            {
                SaveToFile();
            }
            s = System.IO.File.ReadAllText(Path + "\\ShtrihTables.json");

            // Returns a separate instance; this object's tables are left as they are.
            ShtrihMTables tbls = JsonConvert.DeserializeObject<ShtrihMTables>(s);

            return tbls;
        }


        public void LoadFromHardWare(string aSerialPort)
        {
            byte[] res = null;
            byte[] Message = null;
            bool LRes = false;

            // OpenPort reuses a shared port that is already open, so a repeated load does not
            // reopen it.
            if (OpenPort(aSerialPort) == null)
                return;

            // The opening ACK and the WaitNAK poll acknowledge and drain any frame the device may
            // still be sending before the first request.
            SendACK();

            LRes = WaitNAK(3000);
            if (!LRes)
                return;
            // Tables 1 to 9 and their fields 1 to Length are requested in order, and field k lands
            // at Struct[table][k-1].
            for (int tbl_loop = 1; tbl_loop < 10; tbl_loop++)
            {
                TableStruct ts = Struct[tbl_loop];
                for (int sf_loop = 1; sf_loop <= ts.Length; sf_loop++)
                {
                    Message = ReadFieldSchema_2EH((ushort)tbl_loop, (byte)sf_loop);
                    // Any failed step returns at once. Earlier fields stay filled, later slots
                    // stay null and Data is untouched, because CreateDataTables runs only after
                    // the last field.
                    LRes = Send2Serial(Message);
                    if (!LRes)
                        return;
                    res = ReadSerial();
                    // An error reply (a non-zero status byte) ends the load as a failed read does.
                    if ((res == null) || (res[1] != 0))
                        return;
                    SaveFieldSchema((ushort)tbl_loop, (byte)sf_loop, res);
                    // Each reply is followed by an ENQ poll until NAK, before the next request
                    // goes out.
                    LRes = WaitNAK(3000);
                    if (!LRes)
                        return;
                }
            }
            // The data tables are built only now, when every schema slot is filled, because
            // CreateDataTables reads each field's Type and name.
            CreateDataTables();
        }

        /// <summary>
        /// Загружает данные таблиц (на сколько получится)
        /// </summary>
        /// <param name="aSerialPort"></param>
        public void LoadDataFromHardWare(string aSerialPort)
        {
            byte[] res = null;
            byte[] Message = null;
            bool LRes = false;

            GB.ShtrihMLogger("=================================== Load table data ==============================================");
            // This pass needs the schema and the DataTables that LoadFromHardWare builds:
            // SaveFieldData reads Struct and writes into Data for each reply.
            if (OpenPort(aSerialPort) == null)
                return;

            SendACK();

            LRes = WaitNAK(3000);
            if (!LRes)
                return;
            try
            {
                for (int tbl_loop = 1; tbl_loop < 10; tbl_loop++)
                {//по таблицам
                    TableStruct ts = Struct[tbl_loop];
                    ShtrihMTableParam tableParam = TableName[tbl_loop];
                    // Every cell is its own request, reply and poll cycle, so a table of R rows
                    // and F fields costs R×F cycles.
                    for (int row_loop = 1; row_loop <= tableParam.RowCount; row_loop++)
                    {//по строкам
                        for (int fs_loop = 1; fs_loop <= ts.Length; fs_loop++)
                        {
                            Message = ReadFieldData_1FH((ushort)tbl_loop, (ushort)row_loop, (byte)fs_loop);

                            LRes = Send2Serial(Message);
                            if (!LRes)
                            {
                                GB.ShtrihMLogger("_ECRReady == false. Terminate");
                                return;
                            }
                            res = ReadSerial();
                            if (res == null)
                            {
                                GB.ShtrihMLogger("_RcvData == false. Terminate");
                                return;
                            }
                            // The value is decoded from the reply bytes after offset 2 and written
                            // into row row_loop, creating that row if needed.
                            SaveFieldData((ushort)tbl_loop, row_loop, (byte)fs_loop, res);
                            LRes = WaitNAK(3000);
                            if (!LRes)
                            {
                                GB.ShtrihMLogger("(WaitNAK(3000)_ECRReady == false. Terminate");
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions, such as a read timeout or a null schema slot, are logged and end the
                // load; cells already stored stay in Data.
                GB.ShtrihMLogger("LoadDataFromHardWare error=" + ex.Message);
            }
        }

        /// <summary>
        /// Replaces Data[1..9] with new empty tables and discards any loaded rows. Each table gets
        /// НомерСтроки as primary key plus one column per schema field, int for Type 0 and string
        /// for any other type.
        /// </summary>
        public void CreateDataTables()
        {
            DataColumn col;
            for (int tbl_loop = 1; tbl_loop < 10; tbl_loop++)
            {
                TableStruct ts = Struct[tbl_loop];
                DataTable dt = new DataTable();
                Data[tbl_loop] = dt;
                col = dt.Columns.Add("НомерСтроки", typeof(int));
                for (int field_loop = 0; field_loop < ts.Length; field_loop++)
                {
                    // Every schema slot must be filled, since a null slot throws on fs.Type. Two
                    // fields with the same name in one table make Columns.Add throw.
                    FieldSchema fs = Struct[tbl_loop][field_loop];
                    if (fs.Type == 0)
                        col = dt.Columns.Add(fs.FieldName, typeof(int));
                    else
                        col = dt.Columns.Add(fs.FieldName, typeof(string));
                    col.Caption = fs.FieldName;
                    DataColumn[] keys =
                    {
                        dt.Columns["НомерСтроки"]
                    };
                    dt.PrimaryKey = keys;
                }
            }

        }

        /// <summary>
        /// Инициализация порта.
        /// </summary>
        /// <param name="aSerialPort"></param>
        /// <returns></returns>
        public SerialPort OpenPort(string aSerialPort)
        {
            try
            {
                // GB.SerialConnector is shared by every port method here; an open port is returned
                // as is, even if aSerialPort names a different port.
                if (GB.SerialConnector != null && GB.SerialConnector.IsOpen)
                {
                    return GB.SerialConnector;
                }

                GB.SerialConnector = new SerialPort(aSerialPort);
                // Fixed line settings are 115200 baud, 8 data bits, no parity, one stop bit and no
                // flow control; Read and Write calls throw TimeoutException after 5 s.
                GB.SerialConnector.BaudRate = 115200;
                GB.SerialConnector.Parity = Parity.None;
                GB.SerialConnector.StopBits = StopBits.One;
                GB.SerialConnector.DataBits = 8;
                GB.SerialConnector.Handshake = Handshake.None;
                GB.SerialConnector.ReadTimeout = 5000;
                GB.SerialConnector.WriteTimeout = 5000;
                GB.SerialConnector.Open();


                return GB.SerialConnector;
            }
            catch (Exception ex)
            {
                GB.ShtrihMLogger("Инициализация ком-порта. Порт №" + aSerialPort + " не открыт! " + ex.Message);
                // Callers treat null as a failed open and stop.
                return null;
            }
        }
        /// <summary>
        /// Низкоуровневый метод отправки в последовательный порт
        /// </summary>
        public bool Send2Serial(byte[] aCommand)
        {
            // Sends one request frame and waits for the device's one-byte receipt over up to 5
            // rounds, each waiting 3 s for input. ACK gives true; NAK resends the same frame and
            // starts the next round; other bytes are read and dropped. A timeout, or 5 rounds
            // without ACK, gives false.
            byte Resp = 0;
            GB.ShtrihMLogger("SND> DATA=<" + ShtrihMCommand.ToHexString(aCommand) + ">");
            GB.SerialConnector.Write(aCommand, 0, aCommand.Length);
            WaitSndBytes(3000);
            for (int attempt = 0; attempt < 5; attempt++)  // try to obtain ACK/NAK
            {
                if (!WaitRcvBytes(3000))
                {
                    return false;
                }
                // Reads through everything already buffered; if none of it is ACK or NAK, the
                // round ends and the next round waits again.
                while (GB.SerialConnector.BytesToRead >= 1)
                {//Bytes.Exists
                    Resp = (byte)GB.SerialConnector.ReadByte();

                    if (Resp == ShtrihMCommand.ACK)
                    {
                        GB.ShtrihMLogger("SHTRIH_RET> ACK");

                        return true;
                    }
                    else if (Resp == ShtrihMCommand.NAK)
                    {
                        GB.ShtrihMLogger("SHTRIH_RET> NAK");
                        GB.ShtrihMLogger("SND> DATA=<" + ShtrihMCommand.ToHexString(aCommand) + ">");
                        GB.SerialConnector.Write(aCommand, 0, aCommand.Length);
                        WaitSndBytes(3000);
                        break;
                    }

                }//while BytesExists
            }//for ACK/NAK
            return false;
        }
        /// <summary>
        /// Тупо пытается прочитать aTimeOut или ждет когда в порту появятся байты
        /// </summary>
        /// <param name="aTimeOut"></param>
        /// <returns></returns>
        public bool WaitRcvBytes(int aTimeOut)
        {
            // Spins without sleeping, polling BytesToRead. It returns true as soon as one byte is
            // buffered and false once more than aTimeOut ms have passed.
            DateTime LStartTime = DateTime.Now;
            while (GB.SerialConnector.BytesToRead == 0)
            {
                if ((DateTime.Now - LStartTime).TotalMilliseconds > aTimeOut)
                {
                    return false;
                }
            }
            return true;
        }

        public bool WaitSndBytes(int aTimeOut)
        {
            // The same spin loop on the output side: true once BytesToWrite reaches 0, false after
            // aTimeOut ms.
            DateTime lStartTime = DateTime.Now;
            while (GB.SerialConnector.BytesToWrite != 0)
            {
                if ((DateTime.Now - lStartTime).TotalMilliseconds > aTimeOut)
                    {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Читает в цикле ответ из последовательного порта
        /// </summary>
        /// <returns></returns>
        public byte[] ReadSerial()
        {
            // Waits up to 8 s for the first byte, then scans what is buffered. ENQ, ACK and NAK
            // are logged and skipped, and other bytes before STX are dropped. An STX starts a
            // frame of length byte, payload and check byte; a good frame is acknowledged and its
            // payload returned, and callers read byte 0 as the command and byte 1 as the status.
            byte resp = 0;
            byte[] res = null;
            int lSTX = 0;
            if (GB.SerialConnector == null || !GB.SerialConnector.IsOpen)
            {
                GB.ShtrihMLogger("Serial port not opened!");
                return null;
            }
            if (!WaitRcvBytes(8000))
                return null;
            while (GB.SerialConnector.BytesToRead >= 1)
            {//Bytes.Exists
                resp = (byte)GB.SerialConnector.ReadByte();
                switch (resp)
                {
                    case ShtrihMCommand.ENQ:
                        GB.ShtrihMLogger("SHTRIH_RET> ENQ");
                        break;
                    case ShtrihMCommand.ACK:
                        GB.ShtrihMLogger("SHTRIH_RET> ACK");
                        break;
                    case ShtrihMCommand.NAK:
                        GB.ShtrihMLogger("SHTRIH_RET> NAK");
                        break;
                    case ShtrihMCommand.STX:
                        lSTX = GB.SerialConnector.ReadByte();
                        res = new byte[lSTX];
                        // Read may return fewer than lSTX bytes, so it is called until the payload
                        // is complete; a reply whose check byte does not match is refused.
                        ShtrihMCommand.ReadFully(res, GB.SerialConnector.Read);
                        byte cmdrsp = res[0];
                        int Lrcc1 = GB.SerialConnector.ReadByte();
                        GB.ShtrihMLogger("SHTRIH_RET> DATA=<" + ShtrihMCommand.ToHexString(res) + ">");
                        if (Lrcc1 != ShtrihMCommand.FrameLRC(res))
                        {
                            SendNAK();
                            return null;
                        }
                        LastRcvMessage = res;
                        SendACK();
                        return res;

                }

            }//while BytesExists
            // Reached when the buffer runs dry before an STX; no further wait happens, so a frame
            // that arrives later is left for the next read.
            return null;
        }


        /// <summary>
        /// Sends a single control byte and waits up to 3 s for the output buffer to drain; SendENQ
        /// and SendNAK below work the same way.
        /// </summary>
        private void SendACK()
        {
            GB.ShtrihMLogger("SEND> ACK.");
            byte[] res = new byte[1];
            res[0] = ShtrihMCommand.ACK;
            GB.SerialConnector.Write(res, 0, res.Length);
            WaitSndBytes(3000);
        }
        private void SendENQ()
        {
            GB.ShtrihMLogger("SEND> ENQ.");
            byte[] res = new byte[1];
            res[0] = ShtrihMCommand.ENQ;
            GB.SerialConnector.Write(res, 0, res.Length);
            WaitSndBytes(3000);
        }
        private void SendNAK()
        {
            GB.ShtrihMLogger("SEND> NAK.");
            byte[] res = new byte[1];
            res[0] = ShtrihMCommand.NAK;
            GB.SerialConnector.Write(res, 0, res.Length);
            WaitSndBytes(3000);
        }

        /// <summary>
        /// Загружает в структуру таблиц описание колонки из кассы
        /// </summary>
        public void SaveFieldSchema(ushort aIndexTable, byte aIndexField, byte[] aData)
        {
            FieldSchema fs = new FieldSchema();
            // Field k goes to slot k-1 and replaces any schema already there; the object is placed
            // first and filled afterwards.
            Struct[aIndexTable][aIndexField - 1] = fs;


            // Reply layout read here: bytes 2..41 hold the name padded with zero bytes, 42 the
            // type (0 for integer), 43 the byte length, and from 44 the minimum followed by the
            // maximum, each as wide as the length; for length 2 that is 44..45 and 46..47.
            string fieldname = ShtrihMCommand.BufferToString(aData, 2, 40);
            fieldname = fieldname.Replace("\0", string.Empty);
            fs.FieldName = fieldname;
            fs.Type = aData[42];
            fs.Length = aData[43];
            // Minimum and Maximum are set only for integer fields of length 1, 2 or 4; other
            // fields keep what the FieldSchema constructor gave them.
            if (fs.Type == 0)
            {//Integer
                if (fs.Length == 1)
                {
                    fs.Minimum = aData[44];
                    fs.Maximum = aData[45];
                }
                if (fs.Length == 2)
                {
                    // BitConverter reads in host byte order; a stored Int16 of -1 (bytes FF FF)
                    // becomes 65535 after the cast.
                    fs.Minimum = (UInt16)BitConverter.ToInt16(aData, 44);
                    fs.Maximum = (UInt16)BitConverter.ToInt16(aData, 46);
                }
                if (fs.Length == 4)
                {
                    fs.Minimum = (UInt16)BitConverter.ToInt32(aData, 44);
                    fs.Maximum = (UInt16)BitConverter.ToInt32(aData, 48);
                }
                // Only integer fields reach this log line.
                GB.ShtrihMLogger("Таблица=" + aIndexTable.ToString() + ";Поле=" + aIndexField.ToString() + ";Имя=" + fs.FieldName);
            }
        }

        /// <summary>
        /// Загружает данные из кассы в DataTable 
        /// </summary>
        public void SaveFieldData(ushort aIndexTable, int aIndexRow, byte aIndexField, byte[] aData)
        {
            int LInt = 0;
            string LString = "";
            FieldSchema fs = Struct[aIndexTable][aIndexField - 1];
            // The value is the reply payload after its first two bytes: text fields take all of it
            // with zero bytes removed, and integer fields are read by its width.
            if (fs.Type != 0)
            {//не числовое поле (по описанию)
                LString = ShtrihMCommand.BufferToString(aData, 2, aData.Length - 2);
                LString = LString.Replace("\0", string.Empty);
            }
            else
            {
                // Width is the reply length minus 2. A 6-byte reply gives 4 bytes, read as Int32
                // from offset 2, and widths other than 1, 2 or 4 store 0. One byte is unsigned
                // (0..255); two bytes are signed, so FF FF stores -1.
                if (aData.Length - 2 == 1)
                        {
                    LInt = aData[2];
                }
                else if(aData.Length - 2 == 2)
                        {
                    LInt=BitConverter.ToInt16(aData,2);
                    }
                else if (aData.Length - 2 == 4)
                        {
                    LInt= BitConverter.ToInt32(aData, 2);
                }
                else{
                    LInt = 0;
                }
            }
            // Data[aIndexTable] must already exist, as CreateDataTables makes it.
            DataTable dt = Data[aIndexTable];
            if (fs.Type != 0)
            {
                AddRowTable(dt, aIndexRow, fs.FieldName, LString);
            }
            else
            {
                AddRowTable(dt, aIndexRow, fs.FieldName, LInt);
            }
            GB.ShtrihMLogger("Загрузка. Тбл=" + aIndexTable.ToString() + "Стр=" + aIndexRow.ToString() + ";Поле=" + aIndexField.ToString() + ";Имя=" + fs.FieldName);
        }
        /// <summary>
        /// Формирует массив байт для запроса описания поля
        /// </summary>
        public byte[] ReadFieldSchema_2EH(ushort aIndexTable, byte aIndexField)
        {
            // Builds a 10-byte frame: STX, length 7, the command, the fixed bytes 30, 0, 0, 0, the
            // table number's low byte and the field number, then the check byte.
            byte[] LMsgHeader = new byte[2];
            byte[] LData = new byte[7];
            LMsgHeader[0] = ShtrihMCommand.STX;
            LMsgHeader[1] = (byte)(LData.Length);
            LData[0] = ShtrihMCommand.GET_FIELD_SCHEMA;
            LData[1] = 30;
            LData[2] = 0;
            LData[3] = 0;
            LData[4] = 0;
            LData[5] = (byte)aIndexTable;
            LData[6] = (byte)aIndexField;
            byte[] LRes = AssembleMessage(LMsgHeader, LData);
            return LRes;
        }

        /// <summary>
        /// Формирует массив байт для запроса данных поля таблицы
        /// </summary>
        public byte[] ReadFieldData_1FH(ushort aIndexTable, ushort aIndexRow, byte aIndexField)
        {
            // Builds a 12-byte frame: STX, length 9, the command, the fixed bytes 30, 0, 0, 0, the
            // table's low byte, the row as two bytes from SetInt16_2Buffer, the field, then the
            // check byte.
            byte[] LMsgHeader = new byte[2];
            byte[] LData = new byte[9];
            LMsgHeader[0] = ShtrihMCommand.STX;
            LMsgHeader[1] = (byte)(LData.Length);
            LData[0] = ShtrihMCommand.READ_TABLE;
            LData[1] = 30;
            LData[2] = 0;
            LData[3] = 0;
            LData[4] = 0;
            LData[5] = (byte)aIndexTable;

            ShtrihMCommand.SetInt16_2Buffer(LData, 6, aIndexRow);
            LData[8] = (byte)aIndexField;

            byte[] LRes = AssembleMessage(LMsgHeader, LData);
            return LRes;
        }
        public static byte[] AssembleMessage(byte[] aHeader, byte[] aData)
        {
            // Copies exactly two header bytes and then the data, leaving the last byte 0 until the
            // check is stored. A 2-byte header with 7 data bytes gives a 10-byte frame, and
            // CalcLRC XORs bytes 1..8 of it.
            byte[] Command = new byte[aHeader.Length + aData.Length + 1];
            byte LRC = 0;
            Buffer.BlockCopy(aHeader, 0, Command, 0, 2);
            Buffer.BlockCopy(aData, 0, Command, 2, aData.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            return Command;
        }

        public static byte CalcLRC(byte[] aData)
        {
            byte lRC = 0x00;
            // XORs every byte except the first (STX) and the last (the check slot); for example
            // {02, 03, 10, 20, 00} gives 03^10^20 = 0x33, and arrays under 3 bytes give 0.
            for (int i = 1; i < aData.Length - 1; i++)
            {
                byte buff = aData[i];
                lRC ^= buff;
            }
            return lRC;
        }

        public bool WaitACK()
        {
            int b;
            // Reads up to three bytes, each blocking up to the port's 5 s ReadTimeout. It returns
            // true on the first ACK; error results from ReadByte count as non-ACK reads.
            for (int i = 0; i < 3; i++)
            {
                b = ReadByte();
                if (b == ShtrihMCommand.ACK)
                    return true;
            }
            return false;
        }

        public bool WaitNAK(int aTimeOut)
        {
            byte LByte = 0;
            // Polls the device up to 7 times: each round sends ENQ and waits aTimeOut ms for a
            // byte, and NAK returns true. An STX means a frame is still arriving, so ReadSTX reads
            // and acknowledges it and the next round polls again; other bytes are dropped. It
            // returns false on timeout or after 7 rounds.
            for (int i = 0; i < 7; i++)
            {
                // LByte keeps the last byte read, so an extra ACK goes out after a round that
                // ended on STX.
                if (LByte == ShtrihMCommand.STX)
                {
                    SendACK();
                }
                SendENQ();
                WaitSndBytes(3000);
                if (!WaitRcvBytes(aTimeOut))
                {
                    return false;
                }
                while (GB.SerialConnector.BytesToRead >= 1)
                {//Bytes.Exists
                    LByte = (byte)GB.SerialConnector.ReadByte();
                    if (LByte == ShtrihMCommand.NAK)
                    {
                        GB.ShtrihMLogger("SHTRIH_RET> NAK");
                        return true;
                    }
                    else if (LByte == ShtrihMCommand.STX)
                    {
                        ReadSTX();
                        break;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Читает STX,SendACK и возвращает массив байт
        /// </summary>
        /// <returns></returns>
        public byte[] ReadSTX()
        {
            byte[] res = null;
            int lSTX = 0;
            // Called right after the STX byte is taken: reads the length byte and that many
            // payload bytes, then consumes the check byte so the next read starts after the frame.
            lSTX = GB.SerialConnector.ReadByte();
            res = new byte[lSTX];
            ShtrihMCommand.ReadFully(res, GB.SerialConnector.Read);
            byte cmdrsp = res[0];
            int Lrcc1 = GB.SerialConnector.ReadByte();
            GB.ShtrihMLogger("SHTRIH_RET> DATA=<" + ShtrihMCommand.ToHexString(res) + ">");
            SendACK();
            return res;
        }
        public int ReadByte()
        {
            byte[] bf = new byte[1];

            {
                try
                {
                    // Returns 0..255 on success, -1 on a read timeout and -2 on any other error,
                    // so a failure never equals a control byte.
                    GB.SerialConnector.Read(bf, 0, 1);
                    return bf[0];
                }
                catch (TimeoutException ex)
                {
                    GB.ShtrihMLogger("ReadByte error=" + ex.Message);
                    return -1;
                }
                catch (Exception ex)
                {
                    GB.ShtrihMLogger("ReadByte error=" + ex.Message);
                    return -2;
                }
            }


        }

    }
}
