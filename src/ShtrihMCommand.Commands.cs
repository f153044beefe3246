/*
 * Builds the reply frames for a fiscal-register command protocol. Each frame is STX, a length
 * byte, a body (command code, status, often a password byte, then values) and an LRC from CalcLRC.
 * Requests arrive as aCommandIN, with parameters read from index 5 onward. Most handlers either
 * answer from static state or hand the work to an IKKM object and turn its negative return codes
 * into protocol error bytes. Print commands pass each line through PrintString_Common, which uses
 * configured header and tail words to put it into the open Check in CheckData, into PrintBuffer or
 * into NonFiscalPrintBuffer. All of this state is static, so each reply depends on the order in
 * which earlier requests arrived.
 */
using System;

namespace COM2IKKM
{
    public static partial class ShtrihMCommand
    {
        /// <summary>
        /// Builds a twelve-byte frame: a three-byte header (STX, length, code 0x14), eight fixed
        /// data bytes and the LRC. Header[1] is rewritten from Data.Length, which is 8 and matches
        /// the literal. The LRC here is CalcLRC over Data alone, and CalcLRC skips the first and
        /// last byte of what it gets. With these values it comes to 0x06 ^ 0xF9 = 0xFF.
        /// </summary>
        public static byte[] SetExchangeParam_14H()
        {
            byte[] Header = { STX, 0x08, SH_SET_EXCHANGE_PARAM_14H };
            byte[] Data = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x06, 0xf9, 0x00 };

            int CommandLength = Header.Length + Data.Length + 1;
            byte[] Command = new byte[CommandLength];
            byte LRC = 0x00;
            Header[1] = (byte)Data.Length;
            Buffer.BlockCopy(Header, 0, Command, 0, 3);
            Buffer.BlockCopy(Data, 0, Command, 3, 8);
            LRC = CalcLRC(Data);

            Command[CommandLength - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Returns a fixed eight-byte array: STX followed by seven zero bytes. No length, command
        /// code or LRC is computed for it.
        /// </summary>
        public static byte[] GetExchangeParam_15H()
        {
            byte[] Command = { STX, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            return Command;
        }

        //=== method for timing ===
        #region DEBUG

        public static void StartRun(string aMessage)
        {
            // Logs the marker and starts the shared RunTime stopwatch. Stopwatch.Start does
            // nothing on a watch that is already running, so a second StartRun before StopRun
            // keeps timing from the first start. OpenCheck_8DH, Proxy_Sale_80H and TestHeader can
            // each start it while a receipt is opening.
            GB.IKKMLogger("===================  START TIMER " + aMessage + "  =================");
            RunTime.Start();
        }

        public static void StopRun(string aMessage)
        {
            // Stops, logs and then resets RunTime, so each StartRun/StopRun pair reports one
            // interval. Without the Reset, the next Start would keep adding to this elapsed time.
            // CloseCheck_85H stops the receipt timer here and immediately starts a new one for its
            // own work.
            RunTime.Stop();
            long RunTimeMilisec = RunTime.ElapsedMilliseconds;
            GB.IKKMLogger("==================" + aMessage + " STOP TIMER(elapsed time ms.)" + RunTimeMilisec.ToString() + "==================");
            RunTime.Reset();
        }

        #endregion

        /// <summary>
        /// Builds a six-byte error reply: STX, length 3, the command byte from aCommandIN[0], the
        /// error code, a password byte of 0x01, then the LRC. Handlers call it when their proxy
        /// throws, passing SH_ERROR_INCORRECT_PARAM. Example: a failed 0x1F request with error 0x33
        /// gives 02 03 1F 33 01 and LRC 03^1F^33^01 = 0x2E.
        /// </summary>
        public static byte[] ReturnERROR(byte[] aCommandIN, byte aError)
        {
            byte[] Header = { STX, 0x02 };
            byte[] Data = new byte[3]; // CMD, ERROR, PASSWORD
            byte LRC = 0x00;

            byte[] Command = new byte[Header.Length + Data.Length + 1];

            try
            {
                int RequestCommand = 0;
                // Index 0 of the request is the command code; every parameter field read elsewhere
                // in this file starts at index 5 or later.
                RequestCommand = aCommandIN[0];
                byte CommandPassword = 0x01;

                Header[1] = (byte)Data.Length;
                Data[0] = (byte)RequestCommand;
                Data[1] = aError;
                Data[2] = CommandPassword;

                Buffer.BlockCopy(Header, 0, Command, 0, 2);
                Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
                LRC = CalcLRC(Command);
                Command[Command.Length - 1] = LRC;
                // Only the not-serviced code (0x08) is logged here, with the command number shown
                // in decimal.
                if (aError == SH_ERROR_NOT_SERVICED)
                {
                    GB.ShtrihMLogger("---------------------------------------------Команда " + RequestCommand.ToString() + " не поддерживается !-----------------------------");
                }
                return Command;
            }
            catch (Exception e)
            {
                // If aCommandIN is null or empty, the exception comes before anything is written,
                // so the six bytes returned are all zero.
                GB.ShtrihMLogger("ReturnERROR ошибка=" + e.Message);
                return Command;
            }
        }

        /// <summary>
        /// Asks IKKM, set up with the server and key from GB.Settings, to beep. It then answers
        /// with command 0x13, status 0 and password 0x01, whatever Beep did. The frame is 02 03 13
        /// 00 01 with LRC 03^13^00^01 = 0x11.
        /// </summary>
        public static byte[] Beep_13H()
        {
            byte[] Header = { STX, 0x02 };                                                  // STX, DataLength
            byte[] Data = { BEEP, 0x00, 0x01 };                                             // Cmd, StatusCode, Passoword
            byte[] Command = new byte[Header.Length + Data.Length + 1];
            byte LRC = 0x00;
            byte StatusCode = 0x00;

            // The header literal starts at 0x02; this rewrites it to 3, the real body length.
            Header[1] = (byte)Data.Length;

            IKKM ikkm = new IKKM();
            ikkm.IKKMServer = GB.Settings.IKKMServer;
            ikkm.CurrentKEYInt = GB.Settings.WebApiKEY;
            ikkm.Beep();

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);

            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Answers the factory-number request with a 19-byte frame: STX, length 16, command 0x0F,
        /// status 0, fourteen zero bytes, then the LRC.
        /// </summary>
        public static byte[] GetFactorySerialNumber_0FH()
        {
            byte[] Header = { STX, 0x10 };                                                  // STX, DataLength
            byte[] Data = new byte[16];                                             // Cmd, StatusCode, ...
            byte[] Command = new byte[Header.Length + Data.Length + 1];
            byte LRC = 0x00;

            Data[0] = GET_FACTORY_NUMBER;
            Data[1] = 0;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);

            Command[Command.Length - 1] = LRC;
            return Command;
        }
                
        /// <summary>
        /// READ OPERATION
        /// </summary>
        /// <param name="aCommandIN"></param>    
        public static byte[] GetOperationReg_1BH(byte[] aCommandIN)
        {
            // The reply body is command 0x1B, status 0, password 0x01, then the two register bytes
            // from Proxy_GetOperationReg_1BH. The length byte counts all five, which gives an
            // eight-byte frame.
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // SubData = { Cmd, Passoword, Status}
            byte[] SubData;
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            GB.IKKMLogger("CMD=GetOperationReg_1BH");
            byte CommandPassword = 0x01;

            // The proxy is called before any sizes are fixed, because the frame length depends on
            // SubData. The proxy catches its own IKKM failures and still returns two bytes. Its
            // read of aCommandIN[5] sits outside that try, so a request shorter than six bytes
            // throws out of this method.
            SubData = Proxy_GetOperationReg_1BH(aCommandIN);
            int CommandLength = Header.Length + Data.Length + SubData.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            Header[1] = (byte)(Data.Length + SubData.Length);
            Data[0] = GET_OPERATION_REG;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            Buffer.BlockCopy(SubData, 0, Command, (Data.Length + 2), SubData.Length);
            LRC = CalcLRC(Command);

            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Reads the register number from aCommandIN[5] and returns the answer as two bytes. Only
        /// register 152 is answered from IKKM, with the last closed cheque id; every other number
        /// gets zero. The IKKM object is set up from GB.Settings, and TryGetInfoMinimum runs before
        /// the id is read.
        /// </summary>
        public static byte[] Proxy_GetOperationReg_1BH(byte[] aCommandIN)
        {
            byte[] Data = new byte[2];              // быть два байта в ответе
            byte aData = aCommandIN[5];
            try
            {
                IKKM ikkm = new IKKM();
                ikkm.IKKMServer = GB.Settings.IKKMServer;
                ikkm.CurrentKEYInt = GB.Settings.WebApiKEY;
                ikkm.TryGetInfoMinimum();       //OPEN

                ushort LastClosedCheckId = 0;
                switch (aData)
                {             
                    case 152: // MasterPOS
                        // Example: an id of 300 (0x012C) is stored as 2C 01, in BitConverter's
                        // order on a little-endian host.
                        LastClosedCheckId = ikkm.GetlastClosedChequeIdShort();
                        SetInt16_2Buffer(Data, 0, LastClosedCheckId);
                        break;
                    default:
                        SetInt16_2Buffer(Data, 0, 0);
                        break;
                }
            }
            catch (Exception e)
            {
                // On any IKKM failure the error is logged and Data is returned as it stands: zero
                // unless the id had already been written.
                GB.ShtrihMLogger("Proxy_GetOperationReg_1BH error=" + e.ToString());
            }

            return Data;
        }

        /// <summary>
        /// The reply body is command 0x1F and status 0, then the cell value bytes from
        /// Proxy_ReadTable_1FH; there is no password byte. Any exception in the proxy, such as an
        /// unknown table or column, becomes a ReturnERROR frame with SH_ERROR_INCORRECT_PARAM.
        /// Example: a two-byte cell holding 1000 gives 02 04 1F 00 E8 03 and then the LRC.
        /// </summary>
        public static byte[] ReadTable_1FH(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[2];              // Cmd(1)+StatusCode(1)
            byte[] SubData;                         // prepare data after Cmd+StatusCode
            byte StatusCode = 0x00;
            byte LRC = 0x00;

            try
            {
                SubData = Proxy_ReadTable_1FH(aCommandIN);
            }
            catch (Exception e)
            {
                GB.ShtrihMLogger("ReadTable_1FH ошибка=" + e.Message);
                return ReturnERROR(aCommandIN, SH_ERROR_INCORRECT_PARAM);
            }
            int CommandLength = Header.Length + Data.Length + SubData.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            // The length byte is a cast to byte, so a body longer than 255 bytes wraps. String
            // cells come back at their full stored length.
            Header[1] = (byte)(Data.Length + SubData.Length);
            Data[0] = READ_TABLE;
            Data[1] = StatusCode;


            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            Buffer.BlockCopy(SubData, 0, Command, (Data.Length + 2), SubData.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            return Command;
        }

        #region Table reg byte Sutats

        /// <summary>
        /// Request layout: table at index 5, row as a signed 16-bit value at 6-7, column at 8.
        /// Columns are numbered from 1 here, so Col 0 indexes -1 and throws, which the caller
        /// reports as a parameter error.
        /// </summary>
        public static byte[] Proxy_ReadTable_1FH(byte[] aCommandIN)      // Читает ячейку таблицы 
        {
            string strData = "";
            int intData = 0;
            byte[] Data = new byte[2];              // 2 байта в ответе если строка - то длина формата 40 байт??
                                                    // В случае строки - 1 байт с размером строки и максимум 40 байт текст для заполнения
            byte Tbl = aCommandIN[5];
            int Row = BitConverter.ToInt16(aCommandIN, 6);
            byte Col = aCommandIN[8];
            GB.IKKMLogger("CMD=ReadTable_1FH Tbl=" + Tbl + " Row=" + Row + " Col=" + Col);

            FieldSchema CurrTableField = GB.KKMTables.Struct[Tbl][Col-1];      // Получить структуру таблицы
            // Type 0 marks an integer field, and its Length picks the width of the value returned.
            // Length 1 gives one byte (higher bits are cut off by the cast), 2 gives two bytes via
            // SetInt16_2Buffer, and anything else gives 4 bytes. Example: a one-byte field holding
            // 300 comes back as 44 (300 mod 256).
            if (CurrTableField.Type == 0)     // целое значение
            {
                intData = GB.KKMTables.GetIntValue(Tbl, Row, Col);
                if (CurrTableField.Length == 1)
                {
                    Data = new byte[1];
                    Data[0] = (byte)intData;
                }
                else if (CurrTableField.Length == 2)
                {
                    Data = new byte[2];
                    SetInt16_2Buffer(Data, 0, (ushort)intData);
                }
                else
                {
                    Data = new byte[4];
                    SetInt32_2Buffer(Data, 0, (uint)intData);
                }
            }
            else    // строка
            {
                // Other field types return their windows-1251 bytes with no length prefix or
                // padding. The buffer is sized from the character count, which matches because
                // windows-1251 writes one byte per character.
                strData = GB.KKMTables.GetStringValue(Tbl, Row, Col);
                Data = new byte[strData.Length];
                StrToByteArray(Data, 0, strData);
            }
            return Data;
        }

        // READ SETTINGS       

        public static byte[] GetTableSchema_2DH(byte[] aCommandIN)      // Получить схему таблицы (поулчить названия полей) 
        {
            // Same frame shape as ReadTable_1FH: command 0x2D, status 0, then the 43 bytes from
            // Proxy_GetTableSchema_2DH. That makes the length byte 45 and the frame 48 bytes. A
            // proxy exception becomes a parameter-error reply.
            byte[] Header = { STX, 0x00 };      // STX, DataLength
            byte[] Data = new byte[2];          // Cmd(1)+StatusCode(1)
            byte[] SubData;                     // prepare data after Cmd+StatusCode
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            GB.IKKMLogger("CMD=GetTableSchema_2DH");

            try
            {
                SubData = Proxy_GetTableSchema_2DH(aCommandIN);
            }
            catch (Exception e)
            {
                GB.ShtrihMLogger("GetTableSchema_2DH ошибка=" + e.Message);
                return ReturnERROR(aCommandIN, SH_ERROR_INCORRECT_PARAM);
            }
            int CommandLength = Header.Length + Data.Length + SubData.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            Header[1] = (byte)(Data.Length + SubData.Length);
            Data[0] = GET_TABLE_SCHEMA;
            Data[1] = StatusCode;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            Buffer.BlockCopy(SubData, 0, Command, (Data.Length + 2), SubData.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Returns 43 bytes for table aCommandIN[5]. Bytes 0-39 hold the table name in
        /// windows-1251, zero padded; 40-41 hold the row count; 42 holds the field count. The
        /// counts are written after the name, so a name that encodes to 41-43 bytes is partly
        /// overwritten. A name longer than 43 bytes makes BlockCopy throw, which the caller turns
        /// into an error reply.
        /// </summary>
        public static byte[] Proxy_GetTableSchema_2DH(byte[] aCommandIN) // Возвращает название таблицы и количество ее строк и столбцов
        {
            byte[] Data = new byte[2];
            byte Tbl = aCommandIN[5];
            ushort RowCount = 0;        // 2 байта максимальное число строк таблицы не более 65535
            byte FieldCount = 0;        // 1 байт максимальное число столбцов таблицы 255
            string TableName = "";

            ShtrihMTableParam CurrTablParam = GB.KKMTables.TableName[Tbl];
            Data = new byte[43];            // название 40 + 2 count + 1 count
            RowCount = CurrTablParam.RowCount;
            FieldCount = CurrTablParam.FieldCount;
            TableName = CurrTablParam.TableName;
            StrToByteArray(Data, 0, TableName);
            SetInt16_2Buffer(Data, (Data.Length - 3), RowCount);
            Data[Data.Length - 1]  = FieldCount;

            return Data;
        }

        /// <summary>
        /// Command 0x2E and status 0, then the 44 or 46 bytes from Proxy_GetFieldSchema_2EH. A
        /// proxy error, such as a column of 0 or one past the table's end, becomes a
        /// parameter-error reply.
        /// </summary>
        public static byte[] GetFieldSchema_2EH(byte[] aCommandIN)      // Получить схему поля таблицы (максимальны значения полей)  
        {
            byte[] Header = { STX, 0x00 };      // STX, DataLength
            byte[] Data = new byte[2];          // Cmd(1)+StatusCode(1)
            byte[] SubData;                     // prepare data after Cmd+StatusCode
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            GB.IKKMLogger("CMD=GetFieldSchema_2EH");

            try
            {
                SubData = Proxy_GetFieldSchema_2EH(aCommandIN);
            }
            catch (Exception e)
            {
                GB.ShtrihMLogger("GetFieldSchema_2EH ошибка=" + e.Message);
                return ReturnERROR(aCommandIN, SH_ERROR_INCORRECT_PARAM);
            }
            int CommandLength = Header.Length + Data.Length + SubData.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            Header[1] = (byte)(Data.Length + SubData.Length);
            Data[0] = GET_FIELD_SCHEMA;
            Data[1] = StatusCode;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            Buffer.BlockCopy(SubData, 0, Command, (Data.Length + 2), SubData.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Describes column aCommandIN[6] of table aCommandIN[5], with columns numbered from 1.
        /// Layout: name at 0-39, Type at 40, Length at 41, then the minimum and maximum. A one-byte
        /// field gets one byte each at 42 and 43; any other length gets two bytes each, at 42-43
        /// and 44-45.
        /// </summary>
        public static byte[] Proxy_GetFieldSchema_2EH(byte[] aCommandIN)       // Получить схему поля таблицы она описывает каждое поле таблицы
        {
            byte[] Data = new byte[2];
            byte Tbl = aCommandIN[5];
            byte Col = aCommandIN[6];
            FieldSchema CurrTableField = GB.KKMTables.Struct[Tbl][Col - 1];      // Получить структуру поля таблицы

            if (CurrTableField.Length == 1)
            {
                Data = new byte[44];            // название 40 + тип 1 + length 1 + max и min в 1 байт
            }
            else
            {
                Data = new byte[46];            // название 40 + тип 1 + length 1 + max и min в 2 байта  
            }

            // Cutting the name to 40 characters keeps it inside bytes 0-39, since windows-1251
            // gives one byte per character. A longer name would run into the type and length
            // bytes.
            if (CurrTableField.FieldName.Length > 40)
            {
                StrToByteArray(Data, 0, CurrTableField.FieldName.Substring(0, 40));
            }
            else
            {
                StrToByteArray(Data, 0, CurrTableField.FieldName);
            }
            Data[40] = CurrTableField.Type;
            Data[41] = (byte)CurrTableField.Length;

            if (CurrTableField.Length == 1)
            {
                // The cast to byte keeps only the low eight bits, so for one-byte fields the
                // limits must fit in 0-255 to come through unchanged.
                Data[42] = (byte)CurrTableField.Minimum;
                Data[43] = (byte)CurrTableField.Maximum;
            }
            else
            {
                SetInt16_2Buffer(Data, 42, CurrTableField.Minimum);
                SetInt16_2Buffer(Data, 44, CurrTableField.Maximum);
            }
            return Data;
        }
                
        #endregion

        #region Testing

        /// <summary>
        /// Request layout: font at index 5, spacing at 6, text from 7 to the end. The text follows
        /// the same path as in PrintString_17H: nulls removed, trimmed, an empty line replaced by
        /// one space, then PrintString_Common. The reply always has status 0, whatever happened to
        /// the text.
        /// </summary>
        public static byte[] PrintStringWithFont_2FH(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // SubData = { Cmd, Passoword, Status}
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            byte CommandPassword = 0x01;
            byte Font = aCommandIN[5];
            byte IntervalrBetweenCharacters = aCommandIN[6];
            
            string StringForPrint = BufferToString(aCommandIN, 7, aCommandIN.Length - 7);
            // Fixed-width text fields are padded with zero bytes; removing them before Trim keeps
            // the padding out of the stored receipt lines and the keyword tests.
            StringForPrint = StringForPrint.Replace("\0", string.Empty);

            StringForPrint = StringForPrint.Trim();
            GB.IKKMLogger("Print2F=" + StringForPrint);
            if (StringForPrint == "")
            {
                StringForPrint = " ";
            }

            // PrintString_Common runs first because it may open CheckData from a header word, so
            // the test below already sees that receipt. While a receipt is open, pending
            // PrintBuffer text is discarded by SendPrintBuffer. A line containing the cancel word
            // prints the whole collected receipt text as plain text and drops the receipt, so
            // CloseCheck_85H never sees it.
            PrintString_Common(StringForPrint);
            if (CheckData != null)
            {
                SendPrintBuffer();      //--- печать нефискальной ленты
                if (CheckCancelString(StringForPrint))                // если на фикс ленте есть слово АННУЛИРОВАН то переносим текст на нефиск ленту
                {
                    SendPrintText(CheckData.StringForPrint);
                    CheckData = null;
                }
            }

            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            Header[1] = (byte)Data.Length;
            Data[0] = PRINT_STRING_FONT;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);

            Command[Command.Length - 1] = LRC;
            return Command;
        }


        #endregion

        /// <summary>
        /// Routes one print line. With no open receipt, TestHeader may first open one (on a fiscal
        /// header word) or switch PrintBufferState to NonFiscalStart. Lines for an open receipt go
        /// to CheckData.StringForPrint, with some reformatting, unless they hold an exception word.
        /// Without a receipt, lines go to PrintBuffer while the state is NonFiscalStop, or to
        /// NonFiscalPrintBuffer while it is NonFiscalStart. Exceptions are logged and swallowed, so
        /// a bad line never fails the print command.
        /// </summary>
        public static void PrintString_Common(string aStringForPrint)
        {
            string StringForAdd="";
            

            try
            {
                if (CheckData == null) // если чек НЕ начат просто сохраняем строку в буфере
                {
                    // The header line itself is also handled below. A fiscal header lands in the
                    // new receipt's text; a non-fiscal header lands in NonFiscalPrintBuffer,
                    // because the state has just changed.
                    TestHeader(aStringForPrint);
                }
                if (CheckData != null)  // если чек начат то собирем строки в чек
                {
                    // если строка после названия фирмы пустая то пропускаем ее в буффер не сохраняем
                    if (CheckString4Exception(aStringForPrint) == false)
                    {
                        // Lines with fifteen or more underscores in a row are shortened by
                        // ReduceRepeatSymbol. A run of exactly 15 passes this test but is left as
                        // is, since only runs longer than 15 are cut.
                        if (aStringForPrint.IndexOf(new string('_', 15)) >= 0)
                        {
                            aStringForPrint = ReduceRepeatSymbol(aStringForPrint);
                            CheckData.StringForPrint = CheckData.StringForPrint + aStringForPrint + "\r\n";
                        }

                        // Отступ для строк с цифрами
                        else if ((aStringForPrint.IndexOf('*') > 0) && (aStringForPrint.IndexOf('.') < 0))
                        {
                            // A line with '*' after the first character and no '.' is
                            // right-aligned to 42 columns by left padding; a 30-character line
                            // gets 12 spaces. Lines of 42 or more characters get no padding,
                            // because StringForAdd stays empty.
                            if (42 - aStringForPrint.Length > 0)
                            {
                                StringForAdd = new String(' ', 42 - aStringForPrint.Length);
                            }
                            CheckData.StringForPrint = CheckData.StringForPrint + StringForAdd + aStringForPrint + "\r\n";
                        }
                        else
                        {
                            // For this POSType value the line is appended without a line break.
                            // Proxy_Sale_80H may later take this collected text as a position
                            // name.
                            if (GB.Settings.POSType == "1С Торговля") // добавляется перенос строки в методе
                            {
                                CheckData.StringForPrint = CheckData.StringForPrint + aStringForPrint;
                            }
                            else
                            {
                                if (GB.Settings.POSType == "SET:Retail")
                                {
                                    // Replace removes each non-overlapping run of six spaces, so
                                    // eight spaces in a row become two, and five spaces stay five.
                                    aStringForPrint = aStringForPrint.Replace("      ", ""); // убираем пробелы 
                                    aStringForPrint = aStringForPrint.Replace("\t", "");        // убираем символ табуляции
                                }
                                CheckData.StringForPrint = CheckData.StringForPrint + aStringForPrint + "\r\n";
                            }
                        }
                    }
                    // Returning here keeps receipt lines out of PrintBuffer and
                    // NonFiscalPrintBuffer.
                    return;
                }
                else        // если чек не начат
                {
                    if (CheckString4Exception(aStringForPrint) == false)
                    {
                        // Ordinary lines outside a receipt are kept in PrintBuffer only between
                        // non-fiscal blocks. Proxy_CloseCheck_85H prints that text before the
                        // receipt, while SendPrintBuffer and CancelCheck_88H discard it.
                        if (PrintBufferState == PrintBufferType.NonFiscalStop)
                        {
                            if(GB.Settings.POSType == "SET:Retail")
                            {
                                aStringForPrint = aStringForPrint.Replace("      ", ""); // убираем пробелы 
                            }
                            
                            // For this POSType the line is stored without a line break.
                            if (GB.Settings.POSType == "IT Oil")
                            {
                                PrintBuffer = PrintBuffer + aStringForPrint;
                            }
                            else
                            {
                                PrintBuffer = PrintBuffer + aStringForPrint + "\r\n";  // заполняем буфер для печати
                            }
                              
                        }
                    }
                    // Inside a non-fiscal block every line is kept, exception words included. The
                    // tail-word test runs after the append, so the closing line is printed as part
                    // of the block.
                    if (PrintBufferState == PrintBufferType.NonFiscalStart)
                    {
                        NonFiscalPrintBuffer = NonFiscalPrintBuffer + aStringForPrint + "\r\n";
                        TestTail(aStringForPrint);
                    }
                }
            }
            catch (Exception e)
            {
                GB.IKKMLogger("PrintString_Common error=" + e.Message);
            }
        }

        // Сокращает чтроки состоящие из повторяющихся символов которые больше 15
        public static string ReduceRepeatSymbol(string aTextString)
        {
            // The regex (.)\1+ finds each run of one repeated character. A run of underscores
            // longer than 15 is replaced by one four characters shorter, so 20 underscores become
            // 16. Each replacement starts again from aTextString, so when several runs qualify,
            // the result carries only the last one's shortening. Replace also shortens every
            // occurrence of that underscore string in the line.
            string out_str=aTextString;

            System.Text.RegularExpressions.MatchCollection mcr = System.Text.RegularExpressions.Regex.Matches(aTextString, @"(.)\1+");
                for (int i = 0; i < mcr.Count; i++)
                {
                    if (mcr[i].Value.IndexOf("_") >= 0)
                    {
                        if (mcr[i].Length > 15)
                        {
                            out_str = aTextString.Replace(new string('_', mcr[i].Length), new string('_', mcr[i].Length - 4));
                        }
                    }
                }

            return out_str;
        }

        // Testing for enable print capability   //Begin of Document
        public static void TestHeader(string aStringForPrint)
        {
            // Checks the fiscal header words first, so a line matching both lists opens a receipt
            // and never starts a non-fiscal block. A fiscal match creates CheckData if none exists
            // and starts the receipt timer, which CloseCheck_85H or CancelCheck_88H stops. A
            // non-fiscal match only changes PrintBufferState; the block's text is gathered in
            // PrintString_Common.
            if (CheckStringX(aStringForPrint, GB.Settings.LST_FiscalDocHeader) == true)
            {
                if (CheckData == null) // если исключение и кассовое место не создано то создаем его - заголовок чека
                {
                    CheckData = new Check();
                }
                GB.IKKMLogger("======================== Start open check from excepton word ==============================");
                StartRun("START OPEN CHECK");
            }
            else if (CheckStringX(aStringForPrint, GB.Settings.LST_NonFiscalDocHeader) == true)        //признак нефискальной печати
                {
                GB.IKKMLogger("======================== Start open NON FISCAL check from excepton word ==============================");
                PrintBufferState = PrintBufferType.NonFiscalStart;
            }
        }

        // Testing for disable of print capability   //End of Document
        public static void TestTail(string aStringForPrint)
        {
            // Acts only inside a non-fiscal block. On a tail word, SendPrintNonFiscalBuffer prints
            // and empties the collected block, and the state returns to NonFiscalStop, so later
            // lines go to PrintBuffer again.
            if (PrintBufferState == PrintBufferType.NonFiscalStart)                  // если был признaк начала нефискалки
            {
                if (CheckStringX(aStringForPrint, GB.Settings.LST_NonFiscalDocTail) == true)          // закрывающий документ
                {
                    SendPrintNonFiscalBuffer();     // - return NonFiscalPrintBuffer
                    PrintBufferState = PrintBufferType.NonFiscalStop;
                    GB.IKKMLogger("======================== Stop NON FISCAL check from excepton word ==============================");
                }
            }
        }
                
        /// <summary>
        /// Prints NonFiscalPrintBuffer through a new IKKM and empties it only after TryPrintText
        /// returns. If printing throws, the error is logged and the text stays in the buffer, to be
        /// sent with the next flush along with any new lines. An empty buffer sends nothing.
        /// </summary>
        public static void SendPrintNonFiscalBuffer()  // на печать из Фронтола
        {
            try
            {
                if (NonFiscalPrintBuffer != "")
                {
                    IKKM ikkm = new IKKM();
                    ikkm.TryPrintText(NonFiscalPrintBuffer);
                    GB.IKKMLogger("SendPrintNonFiscalBuffer (PrintBuffer)=" + NonFiscalPrintBuffer);
                    NonFiscalPrintBuffer = "";
                }
            }
            catch (Exception e)
            {
                GB.IKKMLogger("SendPrintNonFiscalBuffer error=" + e.Message);
            }
        }

        /// <summary>
        /// Only logs and empties PrintBuffer; nothing is sent to a device here. The print handlers
        /// call it while a receipt is open, and CancelCheck_88H calls it, so text gathered before
        /// the receipt is dropped at those points. Proxy_CloseCheck_85H prints any remaining
        /// PrintBuffer text itself.
        /// </summary>
        public static void SendPrintBuffer()            // сбрасываем буфер ПЕЧАТИ нефискалки
        {
            try
            {
                if (PrintBuffer != "")
                {
                    GB.IKKMLogger("ResetPrintBuffer (PrintBuffer)=" + PrintBuffer);
                    PrintBuffer = "";
                }
            }
            catch (Exception e)
            {
                GB.IKKMLogger("SendPrintBuffer error=" + e.Message);
            }
        }

        /// <summary>
        /// Prints the text as it is. Failures are logged and not reported back, so the cancel path
        /// in the print handlers drops the receipt even when this printing fails.
        /// </summary>
        public static void SendPrintText(string aTextString) // для аннулированных чеков - на печать
        {
            try
            {
                IKKM ikkm = new IKKM();
                ikkm.TryPrintText(aTextString);
            }
            catch (Exception e)
            {
                GB.IKKMLogger("SendPrintText error=" + e.Message);
            }
        }
        
        /// <summary>
        /// Case-sensitive substring test against each word of aWordList, returning on the first
        /// hit. Empty entries are skipped because IndexOf with an empty string returns 0 and would
        /// match every line. A null list throws.
        /// </summary>
        public static bool CheckStringX(string aTextString, string[] aWordList)        // проверка по спиську слов
        {
            bool Result = false;

            string NewWord="";
            int SubStrPos = 0;
            for (int i = 0; i < aWordList.Length; i++)
            {
                NewWord = aWordList[i];
                if (NewWord == "")        // пропускаем пустые строки
                {
                    continue;
                }
                SubStrPos = aTextString.IndexOf(NewWord);
                if (SubStrPos >= 0)
                {
                    return true;
                }
            }
            return Result;
        }

        /// <summary>
        /// Case-sensitive, so the cancel word matches only in upper case. Any exception, such as
        /// one from null text, is logged and read as no match.
        /// </summary>
        public static bool CheckCancelString(string aTextString)
        {
            try
            {
                string TextCancel = "АННУЛИРОВАН";
                int SubStrPos = 0;
                SubStrPos = aTextString.IndexOf(TextCancel);
                if (SubStrPos >= 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                GB.IKKMLogger("CheckCancelString error=" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Печать строжки
        /// </summary>
        /// <param name="aCommandIN"></param>        
        public static byte[] PrintString_17H(byte[] aCommandIN)      // печать строки      BASE_COMMAND
        {
            // Same flow as PrintStringWithFont_2FH, but the request has one flag byte at index 5
            // and the text runs from index 6 to the end. The reply is command 0x17, status 0 and
            // password 0x01, always successful.
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Data = {Cmd, StatusCode, CommandPassword}
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            byte CommandPassword = 0x01;
            byte Title = aCommandIN[5];
            
            string StringForPrint = BufferToString(aCommandIN, 6, aCommandIN.Length - 6);
            StringForPrint = StringForPrint.Replace("\0", string.Empty);

            StringForPrint = StringForPrint.Trim();
            GB.IKKMLogger("Print17=" + StringForPrint);
            if (StringForPrint == "")
            {
                StringForPrint = " ";
            }

            PrintString_Common(StringForPrint);
            if (CheckData != null)
            {
                SendPrintBuffer();      //--- печать нефискальной ленты
                if (CheckCancelString(StringForPrint) == true)              // если на фикс ленте есть слово АННУЛИРОВАН то переносим текст на нефиск ленту
                {
                    SendPrintText(CheckData.StringForPrint);
                    CheckData = null;
                }
            }

            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            Header[1] = (byte)Data.Length;
            Data[0] = PRINT_STRING;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);

            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Request layout: 30 bytes of text at 5-34 and a 16-bit number at 35-36, so the request
        /// must be at least 37 bytes. The text follows the common print path. The number is sent
        /// back unchanged in reply body bytes 3-4, giving a five-byte body and an eight-byte frame.
        /// </summary>
        public static byte[] PrintDocHeader_18H(byte[] aCommandIN) // печать строжки              КУРСОВАЯ
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[5];              // {Cmd, StatusCode, Passoword, Numbe(2)}
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            ushort StringNumber = 0;
            byte CommandPassword = 0x01;
            string StringForPrint = "";

            // The signed read followed by the cast keeps the bit pattern, so FF FF in the request
            // comes back as FF FF.
            StringNumber = (ushort)BitConverter.ToInt16(aCommandIN, 35);
            StringForPrint = BufferToString(aCommandIN, 5, 30);
            StringForPrint = StringForPrint.Replace("\0", string.Empty);

            StringForPrint = StringForPrint.Trim();
            GB.IKKMLogger("PrintDocHeader_18H=" + StringForPrint);
            if (StringForPrint == "")
            {
                StringForPrint = " ";
            }

            PrintString_Common(StringForPrint);
            if (CheckData != null)
            {
                SendPrintBuffer();      //--- печать нефискальной ленты
                if (CheckCancelString(StringForPrint) == true)              // если на фикс ленте есть слово АННУЛИРОВАН то переносим текст на нефиск ленту
                {
                    SendPrintText(CheckData.StringForPrint);
                    CheckData = null;
                }
            }
            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            Header[1] = (byte)Data.Length;
            Data[0] = PRINT_DOC_HEADER_18H;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;
            SetInt16_2Buffer(Data, 3, StringNumber);

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);

            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// The text is the 20 bytes at 6-25, so the request must be at least 26 bytes; byte 5 is
        /// not read. Otherwise this works like PrintString_17H.
        /// </summary>
        public static byte[] PrintBoldString_12H(byte[] aCommandIN) // печать крупными буквами        КУРСОВАЯ
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // { Cmd, StatusCode, CommandPassword}
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            byte CommandPassword = 0x01;
            string StringForPrint = "";
            
            StringForPrint = BufferToString(aCommandIN, 6, 20);
            StringForPrint = StringForPrint.Replace("\0", string.Empty);

            StringForPrint = StringForPrint.Trim();
            GB.IKKMLogger("PrintBoldString_12H=" + StringForPrint);
            if (StringForPrint == "")
            {
                StringForPrint = " ";
            }

            PrintString_Common(StringForPrint);
            if (CheckData != null)
            {
                SendPrintBuffer();      //--- печать нефискальной ленты
                if (CheckCancelString(StringForPrint) == true)              // если на фикс ленте есть слово АННУЛИРОВАН то переносим текст на нефиск ленту
                {
                    SendPrintText(CheckData.StringForPrint);
                    CheckData = null;
                }
            }
            
            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            Header[1] = (byte)Data.Length;
            Data[0] = PRINT_BOLD_STRING_12H;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);

            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Builds the short status reply from local state only. The body is command 0x10, status 0,
        /// password 0x01, two flag bytes, ECRMode, ECRAdvancedMode and fixed bytes, 16 bytes in all
        /// and 19 with framing.
        /// </summary>
        public static byte[] GetECRStatusShort_10H()
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[16];             // { Cmd, StatusCode, CommandPassword}
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            byte[] Command = new byte[Header.Length + Data.Length + 1];      // +LRC
            byte CommandPassword = 0x01;
            DateTime PrintingDateTime = Convert.ToDateTime("01/01/2012 14:50:50");
            DateTime CorretionDateTime = Convert.ToDateTime("01/01/2012 14:50:50");
            DateTime CurrentDateTime = DateTime.Now;
            DateTime StartShiftDateTime = CurrentDateTime;
            DateTime CloseShiftDateTime = CurrentDateTime;
            byte DecimalPointPosition = 0x50;   // Количество знаков после запятой при печати (по умолчанию 2)
            byte EKLZAndFPFlags = 0xdc;         // b0 - признак ввода заводского номера, b1 - признак ЭКЛЗ, b2...b4 - код модели ЭКЛЗ, b5 - признак печати, b6 - признак денежного ящика, b7 - признак ФП
            byte FPFlags = 0xdc;                // b0 - положение переключателя режимов Post/Fisc, b1 - Меркурий-140/150, b2...b4 - код модели ФП, b5 - признак друкационного устройства, b6 - признак денежного ящика, b7 - признак ФН
            byte MemoryWinner = 0;              // Ksef - winbond счетчик операций, пересылаемых из ОЗУ
            byte FPMemoryWinner = 0;            // FPMemWin- флаги состояния FP MW интерфейса

            Header[1] = (byte)Data.Length;
            Data[0] = GET_ECR_STATUS_SHORT;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;
            // On the freshly zeroed array the XOR toggles give 0xB2 at byte 3 (bits 1, 4, 5 and 7)
            // and 0x02 at byte 4.
            SetFlag_2Buffer(Data, 3);           // SF (Status Flag) - (sf0: op=1,sf3: op=0, sf4: op=1, sf7: op=1, sf8: op=0)
            // ECRMode holds whatever the last open, sale, close, cancel or open-shift command
            // left; it starts as the open-shift value 0x02.
            Data[5] = ECRMode;
            Data[6] = ECRAdvancedMode;
            Data[7] = DecimalPointPosition;
            Data[8] = EKLZAndFPFlags;
            Data[9] = FPFlags;
            Data[10] = MemoryWinner;
            Data[11] = FPMemoryWinner;
            Data[12] = 0;
            Data[13] = 0;                       // пододвинули что бы записать ЗН фискальника
            Data[14] = 0;
            Data[15] = 0;
            GB.IKKMLogger("CMD=GetECRStatusShort_10H " + GB.ShowFRState());
            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);

            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Builds the 48-byte long status body (51 bytes framed) from fixed values, GB settings and
        /// shift state. Byte map: 3-4 and 18-19 the two-character type strings; 5-6 and 20-21
        /// version 392 as 88 01; 7-9 and 22-24 start dates; 10 a flag; 11-12 the document counter;
        /// 13-14 status flags; 15 ECRMode; 16-17 two fixed bytes. Then 25-27 today's date, 28-30
        /// the current time, 31 memory flags, 32-35 the serial, 36-37 the shift number, 38-39 the
        /// value 2000, 40-41 fixed bytes and 42-47 0xFF.
        /// </summary>
        public static byte[] GetECRStatus_11H()
        {
            byte[] Header = { STX, 0x00 };  // STX, DataLength
            byte[] Data = new byte[48];      // { Cmd(1), StatusCode(1), CommandPassword(1)}
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            byte[] Command = new byte[Header.Length + Data.Length + 1];      // +LRC
            byte CommandPassword = 0x01;
            string FMProtokolType = "A6";                   // тип протокала ФМ (в зависимости от прошивки)
            ushort FMProtokolVersion = 392;
            // Convert.ToDateTime parses with the current culture, so whether the first or second
            // number is read as the day depends on the system settings. SetDate_2Buffer then
            // stores day, month and year minus 2000.
            DateTime FMStartDate = Convert.ToDateTime("10/12/2002 14:50:50"); // добавляют с версией 
            byte FMFlag = 3;
            byte FMCount = 0;
            byte FMGoneFlags = 11;

            string EKLZType = "A6";                   // тип протокала ФМ (в зависимости от прошивки)
            ushort EKLZProtokolVersion = 392;
            DateTime EKLZStartDate = Convert.ToDateTime("10/12/2012 14:50:50");
            DateTime PrintingDateTime = DateTime.Now;
            DateTime CorretionDateTime = PrintingDateTime;
            DateTime CurrentDateTime = PrintingDateTime;
            ushort StockLimit = 2000; // Кол-во свободных записей в ЭКЛЗ
            byte HeadDocNumber = 1;
            byte EKLZMode = 15;               

            Header[1] = (byte)Data.Length;
            Data[0] = GET_ECR_STATUS;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;
            StrToByteArray(Data, 3, FMProtokolType);
            SetInt16_2Buffer(Data, 5, FMProtokolVersion);
            SetDate_2Buffer(Data, 7, FMStartDate);

            // The counter is cut to 16 bits, so 65536 is reported as 0 and 70000 as 4464.
            ushort FMDocNumber = (ushort)GB.Settings.GlobaDocCounter;
            Data[10] = FMFlag;
            SetInt16_2Buffer(Data, 11, FMDocNumber);
            SetFlag_2Buffer(Data, 13);        // SF (Status Flag) - (sf0: op=1,sf3: op=0, sf4: op=1, sf7: op=1, sf8: op=0)
            Data[15] = ECRMode;
            Data[16] = FMCount;
            Data[17] = FMGoneFlags;
            StrToByteArray(Data, 18, EKLZType);
            SetInt16_2Buffer(Data, 20, EKLZProtokolVersion);
            SetDate_2Buffer(Data, 22, EKLZStartDate);
            SetDate_2Buffer(Data, 25, CorretionDateTime);
            SetTime_2Buffer(Data, 28, CurrentDateTime);
            // Byte 31 is copied into FiscalMemoryByte so the same flags stay available after this
            // reply is built.
            SetMemoryFlag_2Buffer(Data, 31);
            FiscalMemoryByte = Data[31];
            SetInt32_2Buffer(Data, 32, GB.CurrentSerialNumber);
            ushort EKLZNumber = 0;
            EKLZNumber = GB.ECRStatus.m_CurrentShiftNumber; // подмена эсли было после 24 часов то вворачиваем назад иначе смена не закрывалась
            // If the shift number is 0 in one of these modes, the decrement wraps to 65535 in C#'s
            // default unchecked context.
            if ((ECRMode == ECR_ST_SHIFTOPEN24NOTPASSED) || (ECRMode == ECR_ST_SHIFTOPEN24PASSED))
            {
                EKLZNumber--;
            }     
            SetInt16_2Buffer(Data, 36, EKLZNumber);
            SetInt16_2Buffer(Data, 38, StockLimit);
            Data[40] = HeadDocNumber;
            Data[41] = EKLZMode;
            SetINN_2Buffer(Data, 42);
            GB.IKKMLogger("CMD=GetECRStatus_11H " + GB.ShowFRState());
            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);

            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// The reply body is command 0xFC, status 0, a zero password byte, five fixed bytes, then
        /// the model name in windows-1251. The length byte covers both parts: 8 plus the 12 bytes
        /// of the name gives 20, and the frame is 23 bytes.
        /// </summary>
        public static byte[] GetDeviceMetrics_FCH()
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[8];              // Cmd, StatusCode, CommandPassword, ...
            byte[] Data5;
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            GB.IKKMLogger("CMD=GetDeviceMetrics_FCH");
            Data5 = Get1251EncodingBuffer("ШТРИХ-М-ФР-К"); 
            int DataLength = Data.Length + Data5.Length;
            byte[] Command = new byte[Header.Length + DataLength + 1];      // +LRC
            byte CommandPassword = 0x00;
            
            Header[1] = (byte)DataLength;
            Data[0] = GET_DEVICE_METRICS;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;
            Data[3] = 0x00;
            Data[4] = 0x01;     //  Subpoint=1 для Штрих-М Код3=5 Код1=250
            Data[5] = 0x05;
            Data[6] = 0xfa;
            Data[7] = 0;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            // Data is copied as exactly 8 bytes, and the name starts at offset 10, right after
            // STX, the length byte and Data.
            Buffer.BlockCopy(Data, 0, Command, 2, 8);
            Buffer.BlockCopy(Data5, 0, Command, (8+2), Data5.Length);
            LRC = CalcLRC(Command);

            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Reads the check type from index 5 (0 sale, 1 buy, 2 sale return, 3 buy return) and
        /// stores the matching open-document mode in ECRMode. Any other type leaves ECRMode
        /// unchanged but still opens a receipt with that type; at close, Proxy_CloseCheck_85H calls
        /// none of the IKKM sale methods for it. Starts the receipt timer and replaces CheckData
        /// with a new Check, discarding lines and positions collected before.
        /// </summary>
        public static byte[] OpenCheck_8DH(byte[] aCommandIN)       // Инициализировать переменные для обработки чека
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Cmd, StatusCode, CommandPassword
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            byte CheckType = aCommandIN[5];
           
            byte CommandPassword = 0x01;
            
            //---- ловим начало документа 
            if (CheckType == CHECKTYPE_SALE)
            {
                ECRMode = ECR_ST_OPENDOC_SALE;
            }
            else if (CheckType == CHECKTYPE_BUY)
            {
                ECRMode = ECR_ST_OPENDOC_BUY;
            }
            else if (CheckType == CHECKTYPE_SALE_RET)
            {
                ECRMode = ECR_ST_OPENDOC_RETSALE;
            }
            else if (CheckType == CHECKTYPE_BUY_RET)
            {
                ECRMode = ECR_ST_OPENDOC_RETBUY;
            }

            GB.IKKMLogger("=========================Start from open check =======================================");
            GB.IKKMLogger("CMD=OpenCheck_8DH _CheckType=" + CheckType + "  ECRMode=" + ECRMode);
            StartRun("START OPEN CHECK");
            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            Header[1] = (byte)Data.Length;
            Data[0] = OPEN_CHECK;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            CheckData = new Check();        // создаем класс сбора позиций для дальнейшей обработки
            CheckData.CheckType = CheckType;


            LRC = CalcLRC(Command);

            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Adds one sale position through Proxy_Sale_80H. Success marks the shift as not closed.
        /// Any exception in the proxy gives status SH_ERROR_INCORRECT_PARAM (0x33) inside an
        /// otherwise normal three-byte reply, not a ReturnERROR frame.
        /// </summary>
        public static byte[] Sale_80H(byte[] aCommandIN)      // Продажа
        {
            int OP_Retult = -1;
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Cmd, StatusCode, CommandPassword
            byte StatusCode = 0x00;
            byte LRC = 0x00;

            OP_Retult = Proxy_Sale_80H(aCommandIN);


            if (OP_Retult >= 0)
            {
                GB.ECRStatus.m_ShiftClosed = false;
            }
            else
            {
                StatusCode = SH_ERROR_INCORRECT_PARAM;
            }

            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];
            byte CommandPassword = 0x01; // Команда доступна
            Header[1] = (byte)Data.Length;
            Data[0] = SALE;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Request layout: quantity as a 32-bit value at 5-8 in thousandths, price at 10-13,
        /// section at 15, four tax bytes at 16-19 and a 40-byte name at 20-59; bytes 9 and 14 are
        /// not read. A quantity of 1500 becomes 1.5, and a price of 12345 becomes 123.45 when
        /// DividePriceOn100 is set. With no open receipt a sale opens one, and an open receipt of
        /// another type is switched to sale. Returns 1 on success and -1 on any exception.
        /// </summary>
        public static int Proxy_Sale_80H(byte[] aCommandIN)
        {
            double Quantity = 0;
            double Price = 0;
            string PosName = "";
            try
            {
                Quantity = BitConverter.ToInt32(aCommandIN, 5); 
                Quantity = Quantity / 1000;
                Price = BitConverter.ToInt32(aCommandIN, 10);
                if (GB.Settings.DividePriceOn100)
                {
                    Price = Price / 100;    //  настройка услан.
                }
                byte Section = aCommandIN[15];
                byte Tax1 = aCommandIN[16];
                byte Tax2 = aCommandIN[17];
                byte Tax3 = aCommandIN[18];
                byte Tax4 = aCommandIN[19];
                PosName = BufferToString(aCommandIN, 20, 40);
                PosName = PosName.Replace("\0", string.Empty);

                GB.IKKMLogger("CMD=Sale_80H Qty=" + Quantity + " Prc=" + Price + " Text=" + PosName);
                if (CheckData == null)
                {
                    GB.IKKMLogger("============================Start from Sale_80H =============================================");
                    StartRun("START OPEN CHECK");
                    CheckData = new Check();
                    CheckData.CheckType = CHECKTYPE_SALE;
                }
                else
                {
                    CheckData.CheckType = CHECKTYPE_SALE;
                }
                ECRMode = ECR_ST_OPENDOC_SALE;
                if (GB.Settings.POSType == "ЭлСи АЗС")
                {
                    // For this POSType the receipt text gets "name = amount", where amount is
                    // quantity times price converted to decimal. Two units at 10.5 add "name =
                    // 21".
                    decimal Amount = (decimal)(Quantity * Price);
                    CheckData.StringForPrint = CheckData.StringForPrint + PosName.Trim() + " = " + Amount.ToString() + "\r\n";
                }
                else
                {
                    if (GB.Settings.POSType == "1С Торговля") // если мы берем записи из самого виндовс то сохраняем названия одной из строк и ПОТОМ
                    {
                        // For this POSType an empty name takes all the receipt text collected so
                        // far as the position name, and the receipt text is then emptied.
                        if (PosName == "")                    // при закрытии чека выставляем
                        {
                            PosName = CheckData.StringForPrint;
                            CheckData.StringForPrint = "";
                        }
                    }
                    else
                    {
                        CheckData.StringForPrint = CheckData.StringForPrint + PosName.Trim() + "\r\n";
                    }
                }
                // AddPosition gets the untrimmed name, so trailing spaces inside the 40-byte field
                // stay in the position name.
                CheckData.AddPosition(PosName, Quantity, Price);
            }
            catch (Exception e)
            {
                GB.ShtrihMLogger("Proxy_Sale_80H ошибка=" + e.Message);
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Reads the amount as a 32-bit value at 5-8 and the text from index 14 to the end; an
        /// empty text becomes the default discount name. With DividePriceOn100, 250 becomes 2.5.
        /// The discount is added only to an open receipt. With no receipt it is dropped, yet the
        /// reply still reports success.
        /// </summary>
        public static byte[] Discount_86H(byte[] aCommandIN)      // Скидка на позиции
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Data = {Cmd, StatusCode, CommandPassword}
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            double Sum = 0;
            string PosName = "";

            byte CommandPassword = 0x01;
            Sum = BitConverter.ToInt32(aCommandIN, 5);
            if (GB.Settings.DividePriceOn100)
            {
                Sum = Sum / 100;    //  настройка услан.
            }
            PosName = BufferToString(aCommandIN, 14, aCommandIN.Length - 14);
            PosName = PosName.Replace("\0", string.Empty);

            PosName = PosName.Trim();
            if (PosName == "")
            {
                PosName = "Скидка";
            }

            if (CheckData != null)
            {
                CheckData.AddDiscountPosition(PosName, Sum);
            }

            GB.IKKMLogger("CMD=Discount_86H Sum=" + Sum + " Text=" + PosName);
            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            Header[1] = (byte)Data.Length;
            Data[0] = DISCOUNT;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Stops the receipt timer, runs Proxy_CloseCheck_85H and maps its result to the status
        /// byte. -3 gives 0x4E and sets ECRMode to the shift-past-24-hours mode, -10 gives 0x45,
        /// -13 gives 0x4D, any other negative gives 0x7B, and zero or more gives 0. The proxy is
        /// not wrapped in a try, so a close with no open receipt, or a short request, throws out of
        /// here. The reply carries four zero bytes after the password.
        /// </summary>
        public static byte[] CloseCheck_85H(byte[] aCommandIN)       // Закрытие чека
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[8];              // Data = {Cmd, StatusCode, CommandPassword, Checksum(4)}
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            int RetVal = 0;
            int ChecksumReg = 0;
            byte CommandPassword = 0x01;
            
            StopRun("STOP OPEN CHECK");     // замеряем время от начала до конца печати чека
            StartRun("CloseCheck_85H");

           
            RetVal = Proxy_CloseCheck_85H(aCommandIN);
            if (RetVal == -3)
            {
                StatusCode = SH_ERROR_EXCEEDED24;
                ECRMode = ECR_ST_SHIFTOPEN24PASSED;
            }
            else if (RetVal == -10)
            {
                StatusCode = SH_ERROR_TOTAL_LESS;
            }
            else if (RetVal == -13)
            {
                StatusCode = SH_ERROR_NONCASH_LARGER;
            }
            else if (RetVal < 0)
            {
                StatusCode = SH_ERROR_HARDWARE;
            }

            GB.IKKMLogger("CMD=CloseCheck_85H ECRMode=" + ECRMode);
            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            Header[1] = (byte)Data.Length;
            Data[0] = CLOSE_CHECK;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;
            SetInt32_2Buffer(Data, 3, (uint)ChecksumReg);

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            StopRun("CloseCheck_85H");
            return Command;
        }

        /// <summary>
        /// Request layout: four payment sums as 32-bit values at 5, 10, 15 and 20, a 16-bit
        /// discount at 25-26 and four bytes at 27-30, so the request must be at least 31 bytes. The
        /// sums are stored in CheckData, divided by 100 when DividePriceOn100 is set, so 15050
        /// becomes 150.5. The receipt is then sent to IKKM by its type, and CheckData is cleared on
        /// every path that does not throw. Returns the IKKM result, or 0 for a type no branch
        /// handles.
        /// </summary>
        public static int Proxy_CloseCheck_85H(byte[] aCommandIN)
        {
            int RetVal = 0;
            int Sum1 = 0;
            int Sum2 = 0;
            int Sum3 = 0;
            int Sum4 = 0;
            double Discount = 0;

            Sum1 = BitConverter.ToInt32(aCommandIN, 5);
            CheckData.Sum1 = Sum1;

            Sum2 = BitConverter.ToInt32(aCommandIN, 10);
            CheckData.Sum2 = Sum2;

            Sum3 = BitConverter.ToInt32(aCommandIN, 15);
            CheckData.Sum3 = Sum3;

            Sum4 = BitConverter.ToInt32(aCommandIN, 20);
            CheckData.Sum4 = Sum4;
            if (GB.Settings.DividePriceOn100)       // Поделить значения на 100
            {
                CheckData.Sum1 = CheckData.Sum1 / 100d;
                CheckData.Sum2 = CheckData.Sum2 / 100d;
                CheckData.Sum3 = CheckData.Sum3 / 100d;
                CheckData.Sum4 = CheckData.Sum4 / 100d;
            }

                // The discount is read as a signed 16-bit value, so raw values above 32767 come
                // out negative.
                Discount= BitConverter.ToInt16(aCommandIN, 25);        // остальные не имеют смысла
            GB.IKKMLogger("CMD=CloseCheck_85H Sum1=" + CheckData.Sum1 + " Sum2=" + CheckData.Sum2 + " Sum3=" + CheckData.Sum3 + " Sum4=" + CheckData.Sum4);
                if (GB.Settings.DividePriceOn100)       // Поделить значения на 100
                {
                    Discount = Discount / 100;
                }
            CheckData.DiscountOnCheck = Discount;
            byte UseCashReg = aCommandIN[27];
            byte Tax2 = aCommandIN[28];
            byte Tax3 = aCommandIN[29];
            byte Tax4 = aCommandIN[30];

            IKKM ikkm = new IKKM();
            ikkm.OpenCashier();

            //----Print string buffer 
            if (PrintBuffer != "")
            {
                // Text gathered in PrintBuffer before the receipt is printed ahead of the fiscal
                // document and then emptied.
                ikkm.TryPrintText(PrintBuffer);               // отправляем текст в Буфер - alert
                PrintBuffer = "";
            }
            if (RetVal >= 0)
            {
                if (CheckData.CheckType == CHECKTYPE_SALE)
                {
                    RetVal = ikkm.Sale(CheckData);
                }
                else if (CheckData.CheckType == CHECKTYPE_BUY)
                {
                    RetVal = ikkm.Buy(CheckData);
                }
                else if (CheckData.CheckType == CHECKTYPE_SALE_RET)
                {
                    RetVal = ikkm.SaleReturn(CheckData);
                }
                else if (CheckData.CheckType == CHECKTYPE_BUY_RET)
                {
                    RetVal = ikkm.BuyReturn(CheckData);
                }
                ikkm.TryGetCurrentShiftInfo();
            }
            GB.PrintCashRegistr();
            if (RetVal >= 0)        // подмена эсли было после 24 часов то вворачиваем назад иначе смена не закрывалась
            {
                ECRMode = ECR_ST_SHIFTOPEN24NOTPASSED;
            }
            // The receipt is dropped even when IKKM reported a failure, so a repeated close
            // request finds no CheckData.
            CheckData = null;
            return RetVal;
        }

        /// <summary>
        /// Reports the open receipt's total as a 32-bit value at body bytes 3-6. With
        /// DividePriceOn100 the total is multiplied back by 100, so 150.5 is sent as 15050.
        /// Math.Round rounds halves to even, so a raw 0.5 becomes 0 and 1.5 becomes 2. CheckData is
        /// read without a null test, so a receipt must be open.
        /// </summary>
        public static byte[] CheckSubTotal_89H(byte[] aCommandIN)       // Подитог
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[8];             // Cmd, StatusCode, CommandPassword, SubTotal(4)
            byte StatusCode = 0x00;
            byte LRC = 0x00;
                     
            byte CommandPassword = 0x01;
            
            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];
            Header[1] = (byte)Data.Length;
            Data[0] = CHECK_SUBTOTAL;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;
            double SubTotal = 0;
            if (GB.Settings.DividePriceOn100)
            {
                SubTotal = CheckData.TotalCheckSum * 100;
            }
            else
            {
                SubTotal = CheckData.TotalCheckSum;
            }

            SetInt32_2Buffer(Data, 3, (uint)Math.Round(SubTotal));
            GB.IKKMLogger("CMD=CheckSubTotal_89H SubTotal=" + SubTotal);

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            return Command;
        }

        #region REPORT
        /// <summary>
        /// Sets up IKKM from the settings, checks the connection and prints the X report. Only
        /// PrintXReport's result decides the status: -3 gives 0x4E, other negatives 0x7B, and
        /// anything else 0.
        /// </summary>
        public static byte[] PrintReportWithoutCleaning_40H(byte[] aCommandIN)                     // печатать отчет без гашения
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];          //*  3  Cmd, StatusCode, CommandPassword,  
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            int RetVal = 0;

            byte CommandPassword = 0x01;
            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            GB.IKKMLogger("CMD=PrintReportWithoutCleaning_40H");
            IKKM ikkm = new IKKM();
            ikkm.IKKMServer = GB.Settings.IKKMServer;
            ikkm.CurrentKEYInt = GB.Settings.WebApiKEY;
            // This result is replaced on the next line, so a failed connection check shows only
            // through PrintXReport's own return value.
            RetVal = ikkm.TryCheckIKKMConnection();
            RetVal = ikkm.PrintXReport();

            if (RetVal == -3)
            {
                StatusCode = SH_ERROR_EXCEEDED24;
            }
            else if (RetVal < 0)
            {
                StatusCode = SH_ERROR_HARDWARE;
            }

            Header[1] = (byte)Data.Length;
            Data[0] = PRINT_REPORT_WITHOUT_CLEANING;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Works like the X-report handler but prints the Z report. Here every negative result, -3
        /// included, maps to SH_ERROR_HARDWARE.
        /// </summary>
        public static byte[] PrintReportWithCleaning_41H(byte[] aCommandIN)        // печатать отчет Гашение
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Data = {Cmd, StatusCode, CommandPassword}
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            int RetVal = 0;

            byte CommandPassword = 0x01;
            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            GB.IKKMLogger("CMD=PrintReportWithCleaning_41H");
            IKKM ikkm = new IKKM();
            ikkm.IKKMServer = GB.Settings.IKKMServer;
            ikkm.CurrentKEYInt = GB.Settings.WebApiKEY;
            RetVal = ikkm.TryCheckIKKMConnection();

            RetVal = ikkm.PrintZReport();

            if (RetVal < 0)
            {
                StatusCode = SH_ERROR_HARDWARE;
            }

            Header[1] = (byte)Data.Length;
            Data[0] = PRINT_REPORT_WITH_CLEANING;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Builds a 28-byte body: command 0xAE, status 0, the shift number at 2-3, and four
        /// six-byte totals at 4, 10, 16 and 22. The totals are the static sale, buy, sale-return
        /// and buy-return values. With DividePriceOn100 each total is multiplied by 100, so 1234 is
        /// sent as 123400.
        /// </summary>
        public static byte[] EKLZ_ByCode2Report_AEH(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[28]; //1 Cmd,1 StatusCode,2 номер смены, 4 x 6 байт итогов (продажа, покупка, возврат продажи, возврат покупки)
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            GB.IKKMLogger("CMD=EKLZ_ByCode2Report_AEH");

            Header[1] = (byte)Data.Length;
            Data[0] = EKLZ_BYCODE2REPORT;
            Data[1] = StatusCode;
            ushort ShiftNumber = GB.ECRStatus.m_CurrentShiftNumber;
            // When ECRMode says the shift is closed, the next shift's number is reported, so a
            // current shift of 12 is sent as 13.
            if (ECRMode == ECR_ST_SHIFTCLOSED)
            {
                ShiftNumber++;
            }
            SetInt16_2Buffer(Data, 2, ShiftNumber);

            if (GB.Settings.DividePriceOn100)
            {
                SetInt64_2Buffer(Data, 4, FiscalTotalSale * 100);
                SetInt64_2Buffer(Data, 10, FiscalTotalBuy * 100);
                SetInt64_2Buffer(Data, 16, FiscalTotalSaleRet * 100);
                SetInt64_2Buffer(Data, 22, FiscalTotalBuyRet * 100);
            }
            else
            {
                SetInt64_2Buffer(Data, 4, FiscalTotalSale);
                SetInt64_2Buffer(Data, 10, FiscalTotalBuy);
                SetInt64_2Buffer(Data, 16, FiscalTotalSaleRet);
                SetInt64_2Buffer(Data, 22, FiscalTotalBuyRet);
            }

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Prints an X report in place of the requested tape and always replies with status 0,
        /// whatever PrintXReport returns. The request body is not read.
        /// </summary>
        public static byte[] ECT_ByShiftNumber_A6H(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[2]; // Cmd, StatusCode
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            GB.IKKMLogger("CMD=ECT_ByShiftNumber_A6H");

            // вместо контрольной ленты печатаем X-отчет
            IKKM ikkm = new IKKM();
            ikkm.IKKMServer = GB.Settings.IKKMServer;
            ikkm.CurrentKEYInt = GB.Settings.WebApiKEY;
            ikkm.PrintXReport();

            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];

            Header[1] = (byte)Data.Length;
            Data[0] = ECT_BY_SHIFT_NUMBER;
            Data[1] = StatusCode;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            return Command;
        }



        #endregion

        #region Buy_0x81
        /// <summary>
        /// Works like Sale_80H, with command 0x81 and Proxy_Buy_81H doing the parsing.
        /// </summary>
        public static byte[] Buy_0x81H(byte[] aCommandIN)      // Покупка
        {
            int OP_Retult = -1;
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Cmd, StatusCode, CommandPassword
            byte StatusCode = 0x00;
            byte LRC = 0x00;

            OP_Retult = Proxy_Buy_81H(aCommandIN);

            if (OP_Retult >= 0)
            {
                GB.ECRStatus.m_ShiftClosed = false;
            }
            else
            {
                StatusCode = SH_ERROR_INCORRECT_PARAM;
            }

            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];
            byte CommandPassword = 0x01;
            Header[1] = (byte)Data.Length;
            Data[0] = BUY;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);

            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Same request layout and scaling as Proxy_Sale_80H, but the receipt type and ECRMode
        /// become buy. Unlike the sale path, it does not add the name to the receipt text and does
        /// not start the receipt timer when it opens a receipt.
        /// </summary>
        public static int Proxy_Buy_81H(byte[] aCommandIN)
        {
            double Quantity = 0;
            double Price = 0;
            string PosName = "";
            try
            {
                Quantity = BitConverter.ToInt32(aCommandIN, 5);
                Quantity = Quantity / 1000;
                Price = BitConverter.ToInt32(aCommandIN, 10);
                if (GB.Settings.DividePriceOn100)
                {
                    Price = Price / 100;    //  настройка услан.
                }
                GB.IKKMLogger("CMD=Buy_0x81 Quantity=" + Quantity + " Price=" + Price);

                byte Section = aCommandIN[15];
                byte Tax1 = aCommandIN[16];
                byte Tax2 = aCommandIN[17];
                byte Tax3 = aCommandIN[18];
                byte Tax4 = aCommandIN[19];
                PosName = BufferToString(aCommandIN, 20, 40);
                PosName = PosName.Replace("\0", string.Empty);

                if (CheckData == null)
                {
                    CheckData = new Check();
                    CheckData.CheckType = CHECKTYPE_BUY;
                }
                else
                {
                    CheckData.CheckType = CHECKTYPE_BUY;
                }
                ECRMode = ECR_ST_OPENDOC_BUY;
                CheckData.AddPosition(PosName, Quantity, Price);
            }
            catch (Exception e)
            {
                GB.ShtrihMLogger("Proxy_Buy_81H ошибка=" + e.Message);
                return -1;
            }

            return 1;
        }
        #endregion

        #region ReturnSale_0x82

        /// <summary>
        ///  Возврат продажи
        /// </summary>
        /// <param name="aCommandIN"></param>
        /// <returns></returns>
        public static byte[] ReturnSale_0x82H(byte[] aCommandIN)      // Возврат продажи
        {
            // Works like Sale_80H with command 0x82; the positions go to a sale-return receipt.
            int OP_Retult = -1;
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Cmd, StatusCode, CommandPassword
            byte StatusCode = 0x00;
            byte LRC = 0x00;


            OP_Retult = Proxy_ReturnSale_82H(aCommandIN);


            if (OP_Retult >= 0)
            {
                GB.ECRStatus.m_ShiftClosed = false;
            }
            else
            {
                StatusCode = SH_ERROR_INCORRECT_PARAM;
            }

            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];
            byte CommandPassword = 0x01; // Команда доступна
            Header[1] = (byte)Data.Length;
            Data[0] = RETURN_SALE;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);

            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Same parsing as Proxy_Buy_81H. It sets the receipt type and ECRMode to sale return and
        /// opens a receipt if none exists.
        /// </summary>
        public static int Proxy_ReturnSale_82H(byte[] aCommandIN)
        {
            double Quantity = 0;
            double Price = 0;
            string PosName = "";            
            try
            {
                Quantity = BitConverter.ToInt32(aCommandIN, 5);
                Quantity = Quantity / 1000;
                Price = BitConverter.ToInt32(aCommandIN, 10);
                if (GB.Settings.DividePriceOn100)
                {
                    Price = Price / 100;    //  настройка услан.
                }
                GB.IKKMLogger("CMD=ReturnSale_0x82 Quantity=" + Quantity + " Price=" + Price);
                byte Section = aCommandIN[15];
                byte Tax1 = aCommandIN[16];
                byte Tax2 = aCommandIN[17];
                byte Tax3 = aCommandIN[18];
                byte Tax4 = aCommandIN[19];
                PosName = BufferToString(aCommandIN, 20, 40);
                PosName = PosName.Replace("\0", string.Empty);

                if (CheckData == null)
                {
                    CheckData = new Check();
                    CheckData.CheckType = CHECKTYPE_SALE_RET;
                }
                else
                {
                    CheckData.CheckType = CHECKTYPE_SALE_RET;
                }
                ECRMode = ECR_ST_OPENDOC_RETSALE;
                CheckData.AddPosition(PosName, Quantity, Price);
            }
            catch (Exception e)
            {
                GB.ShtrihMLogger("Proxy_ReturnSale_82H ошибка=" + e.Message);
                return -1;
            }
            return 1;
        }
        #endregion

        #region ReturnBuy_0x83
        /// <summary>
        /// Works like Sale_80H with command 0x83, using Proxy_ReturnBuy_83H.
        /// </summary>
        public static byte[] ReturnBuy_0x83H(byte[] aCommandIN)      // Возврат покупки
        {
            int OP_Retult = -1;
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Cmd, StatusCode, CommandPassword
            byte StatusCode = 0x00;
            byte LRC = 0x00;

            OP_Retult = Proxy_ReturnBuy_83H(aCommandIN);

            if (OP_Retult >= 0)
            {
                GB.ECRStatus.m_ShiftClosed = false;
            }
            else
            {
                StatusCode = SH_ERROR_INCORRECT_PARAM;
            }

            int CommandLength = Header.Length + Data.Length + 1;        // + 1 LRC
            byte[] Command = new byte[CommandLength];
            byte CommandPassword = 0x01; // Команда доступна
            Header[1] = (byte)Data.Length;
            Data[0] = RETURN_BUY;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            return Command;
        }
        /// <summary>
        /// As Proxy_ReturnSale_82H, but for buy return.
        /// </summary>
        public static int Proxy_ReturnBuy_83H(byte[] aCommandIN)
        {
            double Quantity = 0;
            double Price = 0;
            string PosName = "";
            try
            {
                Quantity = BitConverter.ToInt32(aCommandIN, 5);
                Quantity = Quantity / 1000;
                Price = BitConverter.ToInt32(aCommandIN, 10);
                if (GB.Settings.DividePriceOn100)
                {
                    Price = Price / 100;    //  настройка услан.
                }
                GB.IKKMLogger("CMD=ReturnBuy_0x83 Quantity=" + Quantity + " Price=" + Price);
                byte Section = aCommandIN[15];
                byte Tax1 = aCommandIN[16];
                byte Tax2 = aCommandIN[17];
                byte Tax3 = aCommandIN[18];
                byte Tax4 = aCommandIN[19];
                PosName = BufferToString(aCommandIN, 20, 40);
                PosName = PosName.Replace("\0", string.Empty);

                if (CheckData == null)
                {
                    CheckData = new Check();
                    CheckData.CheckType = CHECKTYPE_BUY_RET;
                }
                else
                {
                    CheckData.CheckType = CHECKTYPE_BUY_RET;
                }
                ECRMode = ECR_ST_OPENDOC_RETBUY;
                CheckData.AddPosition(PosName, Quantity, Price);
            }
            catch (Exception e)
            {
                GB.ShtrihMLogger("Proxy_ReturnBuy_83H ошибка=" + e.Message);
                return -1;
            }

            return 1;
        }
        #endregion

        /// <summary>
        /// Replies with command byte 0x82 (RETURN_SALE), status 0 and password 0x01, whatever
        /// aCommandIN holds. No state changes.
        /// </summary>
        public static byte[] XXX(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Cmd, StatusCode, CommandPassword
            byte StatusCode = 0x00;
            byte CommandPassword = 0x01;

            Header[1] = (byte)Data.Length;
            Data[0] = RETURN_SALE;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Frames a body by copying exactly two header bytes, then aData, then the LRC. aHeader
        /// must therefore be two bytes long, and Header[1] must already hold aData.Length. Example:
        /// header 02 03 with body C1 00 01 gives 02 03 C1 00 01 C3, since 03^C1^00^01 = 0xC3.
        /// </summary>
        public static byte[] AssembleMessage(byte[] aHeader, byte[] aData)      // заголовок + данные + LRC
        {
            byte LRC = 0x00;
            byte[] Command = new byte[aHeader.Length + aData.Length + 1];

            Buffer.BlockCopy(aHeader, 0, Command, 0, 2);
            Buffer.BlockCopy(aData, 0, Command, 2, aData.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Acknowledges the graphics command with status 0 and draws nothing.
        /// </summary>
        public static byte[] Draw_C1H(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Cmd, StatusCode, CommandPassword
            byte StatusCode = 0x00;
            byte CommandPassword = 0x01;
            GB.IKKMLogger("CMD=Draw_C1H");

            Header[1] = (byte)Data.Length;
            Data[0] = DRAW;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Acknowledges the barcode command with status 0; nothing is sent to IKKM.
        /// </summary>
        public static byte[] PrintBarCode_C2H(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Cmd, StatusCode, CommandPassword
            byte StatusCode = 0x00;
            byte CommandPassword = 0x01;
            GB.IKKMLogger("CMD=PrintBarCode_C2H");

            Header[1] = (byte)Data.Length;
            Data[0] = PRINT_BARCODE;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Acknowledges the exchange-parameter change with a two-byte body and keeps no setting.
        /// </summary>
        public static byte[] SetExchangeParam_14H(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[2];              // Cmd, StatusCode
            byte StatusCode = 0x00;
            GB.IKKMLogger("CMD=SetExchangeParam_14H");

            Header[1] = (byte)Data.Length;
            Data[0] = SET_EXCHANGE_PARAM;
            Data[1] = StatusCode;

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// The body is command 0x15, status 0, two fixed bytes and two zero bytes. That gives
        /// length 6 and a nine-byte frame.
        /// </summary>
        public static byte[] GetExchangeParam_15H(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[6];              // Cmd, StatusCode, BoudRaite, Timeout, ...
            byte StatusCode = 0x00;
            GB.IKKMLogger("CMD=GetExchangeParam_15H");

            Header[1] = (byte)Data.Length;
            Data[0] = GET_EXCHANGE_PARAM;
            Data[1] = StatusCode;
            Data[2] = 0x06;
            Data[3] = 0xb4;

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Returns fixed metrics for the font number at index 5. Font 1 and any unknown number get
        /// width 12 and height 25; font 2 gets 24x45, font 3 12x15 and font 4 24x25. The print
        /// width 432 is written as B0 01, and seven fonts are reported.
        /// </summary>
        public static byte[] ReadFontParmeter_26H(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[7];              // Cmd, StatusCode, PrintWidth(2), CharWidth, CharHeight, FontCount
            byte StatusCode = 0x00;
            byte CharWidth = 12;
            byte CharHeight = 25;
            byte FontCount = 7;
            byte FontNumber = 0;
            ushort PrintWidth = 432;
            GB.IKKMLogger("CMD=ReadFontParmeter_26H");

            FontNumber = aCommandIN[5];
            if (FontNumber == 1)
            {
                CharWidth = 12;
                CharHeight = 25;
            }
            else if (FontNumber == 2)
            {
                CharWidth = 24;
                CharHeight = 45;
            }
            else if (FontNumber == 3)
            {
                CharWidth = 12;
                CharHeight = 15;
            }
            else if (FontNumber == 4)
            {
                CharWidth = 24;
                CharHeight = 25;
            }
            else
            {
                CharWidth = 12;
                CharHeight = 25;
            }

            Header[1] = (byte)Data.Length;
            Data[0] = READ_FONT_PARAMETER;
            Data[1] = StatusCode;
            SetInt16_2Buffer(Data, 2, PrintWidth);
            Data[4] = CharWidth;
            Data[5] = CharHeight;
            Data[6] = FontCount;

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Writes one table cell through Proxy_WriteTable_1EH, then saves all tables to file, so
        /// each successful write is stored at once. A proxy exception skips the save and replies
        /// with a parameter-error frame.
        /// </summary>
        public static byte[] WriteTable_1EH(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[2];              // Cmd, StatusCode
            byte StatusCode = 0x00;

            try
            {
                Proxy_WriteTable_1EH(aCommandIN);
            }
            catch (Exception e)
            {
                GB.ShtrihMLogger("WriteTable_1EH ошибка=" + e.Message);
                return ReturnERROR(aCommandIN, SH_ERROR_INCORRECT_PARAM);
            }
            GB.KKMTables.SaveToFile();

            Header[1] = (byte)Data.Length;
            Data[0] = WRITE_TABLE;
            Data[1] = StatusCode;

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Uses the same addressing as Proxy_ReadTable_1FH: table at 5, row at 6-7, column at 8
        /// (numbered from 1), value from 9. Integer fields take 1, 2 or 4 bytes by field Length;
        /// the two-byte read is signed, so FF FF is stored as -1. String fields take every byte
        /// from 9 to the end, with zero bytes removed.
        /// </summary>
        public static byte[] Proxy_WriteTable_1EH(byte[] aCommandIN)      // Записывает ячейку таблицы
        {
            string strData = "";
            int intData = 0;
            byte[] Data = new byte[2];
            byte Tbl = aCommandIN[5];
            int Row = BitConverter.ToInt16(aCommandIN, 6);
            byte Col = aCommandIN[8];
            GB.IKKMLogger("CMD=WriteTable_1EH Tbl=" + Tbl + " Row=" + Row + " Col=" + Col);

            FieldSchema CurrTableField = GB.KKMTables.Struct[Tbl][Col - 1];      // Получить структуру таблицы
            if (CurrTableField.Type == 0)     // целое значение
            {
                if (CurrTableField.Length == 1)
                {
                    intData = aCommandIN[9];
                    GB.KKMTables.SetIntValue(Tbl, Row, Col, intData);
                }
                else if (CurrTableField.Length == 2)
                {
                    intData = BitConverter.ToInt16(aCommandIN, 9);
                    GB.KKMTables.SetIntValue(Tbl, Row, Col, intData);
                }
                else
                {
                    intData = BitConverter.ToInt32(aCommandIN, 9);
                    GB.KKMTables.SetIntValue(Tbl, Row, Col, intData);
                }
            }
            else    // строка
            {
                strData = BufferToString(aCommandIN, 9, aCommandIN.Length - 9);
                strData = strData.Replace("\0", string.Empty);
                GB.KKMTables.SetStringValue(Tbl, Row, Col, strData);
            }
            return Data;
        }

        /// <summary>
        /// Acknowledges the time-setting command with status 0; the time in the request is not
        /// applied.
        /// </summary>
        public static byte[] SetTime_21H(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[2];              // Cmd, StatusCode
            byte StatusCode = 0x00;
            GB.IKKMLogger("CMD=SetTime_21H");

            Header[1] = (byte)Data.Length;
            Data[0] = SET_TIME;
            Data[1] = StatusCode;

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Acknowledges the date-setting command with status 0; the date in the request is not
        /// applied.
        /// </summary>
        public static byte[] SetDate_22H(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[2];              // Cmd, StatusCode
            byte StatusCode = 0x00;
            GB.IKKMLogger("CMD=SetDate_22H");

            Header[1] = (byte)Data.Length;
            Data[0] = SET_DATE;
            Data[1] = StatusCode;

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Acknowledges the date confirmation with status 0 and no other action.
        /// </summary>
        public static byte[] SetDateConfirm_23H(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[2];              // Cmd, StatusCode
            byte StatusCode = 0x00;
            GB.IKKMLogger("CMD=SetDateConfirm_23H");

            Header[1] = (byte)Data.Length;
            Data[0] = SET_DATE_CONFIRM_23H;
            Data[1] = StatusCode;

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Looks up register aCommandIN[5] in GB.ECRStatus.CR; a failed lookup gives a
        /// parameter-error frame. The value is made positive, multiplied by 100 when
        /// DividePriceOn100 is set, cut toward zero to a long and sent as six bytes at body offset
        /// 3. Example: -12.345 becomes 1234.
        /// </summary>
        public static byte[] GetCashReg_1AH(byte[] aCommandIN)      // Запрос денежного регистра
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[9];              // Cmd, StatusCode, CommandPassword, Value(6)
            byte StatusCode = 0x00;
            byte RegNumber = 0;
            byte CommandPassword = 0x01;
            decimal RegValue = 0;

            try
            {
                RegNumber = aCommandIN[5];
                RegValue = GB.ECRStatus.CR[RegNumber];
            }
            catch (Exception e)
            {
                GB.ShtrihMLogger("GetCashReg_1AH ошибка=" + e.Message);
                return ReturnERROR(aCommandIN, SH_ERROR_INCORRECT_PARAM);
            }
            if (RegValue < 0)
            {
                RegValue = RegValue * -1;
            }
            if (GB.Settings.DividePriceOn100)
            {
                RegValue = RegValue * 100;
            }
            GB.IKKMLogger("CMD=GetCashReg_1AH reg№=" + RegNumber.ToString() + " val=" + RegValue.ToString());

            Header[1] = (byte)Data.Length;
            Data[0] = GET_CASH_REG;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;
            SetInt64_2Buffer(Data, 3, (long)RegValue);

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Reads the amount as a 32-bit value at 5-8, divided by 100 when set (50000 becomes 500).
        /// It then checks the IKKM connection and calls OpenCashier and CashIncome. Only
        /// CashIncome's result sets the status: -3 gives 0x4E and other negatives 0x7B. Success
        /// marks the shift as not closed. The document number in the reply is always 7, sent as 07
        /// 00.
        /// </summary>
        public static byte[] CashIncome_50H(byte[] aCommandIN)      // Внесение
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[5];              // Cmd, StatusCode, CommandPassword, DocNumber(2)
            byte StatusCode = 0x00;
            double Sum = 0;
            ushort DocNumber = 0;
            byte CommandPassword = 0x01;
            int RetVal = 0;

            Sum = BitConverter.ToInt32(aCommandIN, 5);
            if (GB.Settings.DividePriceOn100)
            {
                Sum = Sum / 100d;
            }
            DocNumber = 7;
            GB.IKKMLogger("CMD=CashIncome_50H SUM=" + Sum.ToString());

            IKKM ikkm = new IKKM();
            RetVal = ikkm.TryCheckIKKMConnection();
            ikkm.OpenCashier();
            RetVal = ikkm.CashIncome(Sum);
            if (RetVal >= 0)
            {
                GB.ECRStatus.m_ShiftClosed = false;
            }
            if (RetVal == -3)
            {
                StatusCode = SH_ERROR_EXCEEDED24;
            }
            else if (RetVal < 0)
            {
                StatusCode = SH_ERROR_HARDWARE;
            }
            ikkm.TryGetCurrentShiftInfo();

            Header[1] = (byte)Data.Length;
            Data[0] = CASH_INCOME;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;
            SetInt16_2Buffer(Data, 3, DocNumber);

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Mirrors CashIncome_50H for payouts, calling CashOutcome and replying with a fixed
        /// document number of 8.
        /// </summary>
        public static byte[] CashOutcome_51H(byte[] aCommandIN)      // Выплата
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[5];              // Cmd, StatusCode, CommandPassword, DocNumber(2)
            byte StatusCode = 0x00;
            double Sum = 0;
            ushort DocNumber = 0;
            int RetVal = 0;
            byte CommandPassword = 0x01;

            Sum = BitConverter.ToInt32(aCommandIN, 5);
            if (GB.Settings.DividePriceOn100)
            {
                Sum = Sum / 100d;
            }
            GB.IKKMLogger("CMD=CashOutcome_51H SUM=" + Sum.ToString());
            DocNumber = 8;

            IKKM ikkm = new IKKM();
            ikkm.TryCheckIKKMConnection();
            ikkm.OpenCashier();
            RetVal = ikkm.CashOutcome(Sum);
            if (RetVal >= 0)
            {
                GB.ECRStatus.m_ShiftClosed = false;
            }
            if (RetVal == -3)
            {
                StatusCode = SH_ERROR_EXCEEDED24;
            }
            else if (RetVal < 0)
            {
                StatusCode = SH_ERROR_HARDWARE;
            }
            ikkm.TryGetCurrentShiftInfo();

            Header[1] = (byte)Data.Length;
            Data[0] = CASH_OUTCOME;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;
            SetInt16_2Buffer(Data, 3, DocNumber);

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Asks IKKM to cut and replies with status 0 whatever Cut does.
        /// </summary>
        public static byte[] CutCheck_25H(byte[] aCommandIN)      // Отрезка чека
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Cmd, StatusCode, CommandPassword
            byte StatusCode = 0x00;
            byte CommandPassword = 0x01;
            GB.IKKMLogger("CMD=CutCheck_25H");

            IKKM ikkm = new IKKM();
            ikkm.IKKMServer = GB.Settings.IKKMServer;
            ikkm.CurrentKEYInt = GB.Settings.WebApiKEY;
            ikkm.Cut();

            Header[1] = (byte)Data.Length;
            Data[0] = CUT_CHECK;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Calls OpenCashier through IKKM unless DisableCMDOpenDrawer is set. The reply has status
        /// 0 either way, and the handling time is logged.
        /// </summary>
        public static byte[] OpenDrawer_28H(byte[] aCommandIN)      // Открыть денежный ящик
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Cmd, StatusCode, CommandPassword
            byte StatusCode = 0x00;
            byte[] Command;
            byte CommandPassword = 0x01;
            GB.IKKMLogger("CMD=OpenDrawer_28H");
            StartRun("OpenDrawer_28H");

            if (!GB.Settings.DisableCMDOpenDrawer)
            {
                IKKM ikkm = new IKKM();
                ikkm.OpenCashier();
            }

            Header[1] = (byte)Data.Length;
            Data[0] = OPEN_DRAWER;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Command = AssembleMessage(Header, Data);
            StopRun("OpenDrawer_28H");
            return Command;
        }

        /// <summary>
        /// Replies with status 0 and does no device work; only the time is logged.
        /// </summary>
        public static byte[] Outstretch_29H(byte[] aCommandIN)      // Протяжка
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Cmd, StatusCode, CommandPassword
            byte StatusCode = 0x00;
            byte[] Command;
            byte CommandPassword = 0x01;
            GB.IKKMLogger("CMD=Outstretch_29H");
            StartRun("Outstretch_29H");

            Header[1] = (byte)Data.Length;
            Data[0] = OUTSTRETCH_29H;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Command = AssembleMessage(Header, Data);
            StopRun("Outstretch_29H");
            return Command;
        }

        /// <summary>
        /// Ends the receipt without sending it. It stops the receipt timer, drops PrintBuffer text,
        /// discards CheckData with its positions and returns ECRMode to the open-shift mode. It
        /// replies with status 0 even when no receipt was open.
        /// </summary>
        public static byte[] CancelCheck_88H(byte[] aCommandIN)      // Аннулирование чека
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Cmd, StatusCode, CommandPassword
            byte StatusCode = 0x00;
            byte CommandPassword = 0x01;
            GB.IKKMLogger("CMD=CancelCheck_88H");
            StopRun("STOP OPEN CHECK");

            SendPrintBuffer();
            CheckData = null;
            ECRMode = ECR_ST_SHIFTOPEN24NOTPASSED;

            Header[1] = (byte)Data.Length;
            Data[0] = CANCEL_CHECK;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Changes only local state, marking the shift as not closed and setting ECRMode to open
        /// shift under 24 hours. IKKM is not called.
        /// </summary>
        public static byte[] OpenShift_E0H(byte[] aCommandIN)      // Открыть смену
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Cmd, StatusCode, CommandPassword
            byte StatusCode = 0x00;
            byte LRC = 0x00;
            byte[] Command = new byte[Header.Length + Data.Length + 1];      // +LRC
            GB.IKKMLogger("CMD=OpenShift_E0H");
            byte CommandPassword = 0x01;

            GB.ECRStatus.m_ShiftClosed = false;
            ECRMode = ECR_ST_SHIFTOPEN24NOTPASSED;

            Header[1] = (byte)Data.Length;
            Data[0] = OPEN_SHIFT;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            Buffer.BlockCopy(Header, 0, Command, 0, 2);
            Buffer.BlockCopy(Data, 0, Command, 2, Data.Length);
            LRC = CalcLRC(Command);
            Command[Command.Length - 1] = LRC;
            return Command;
        }

        /// <summary>
        /// Builds a 29-byte body: command 0x62, status 0 and password 0x01, then FiscalTotalSale as
        /// six bytes at 3-8. Bytes 9-10 stay zero, and three six-byte fields of 0xFF fill 11, 17
        /// and 23. TryGetCurrentShiftInfo runs before the total is read, and with DividePriceOn100
        /// the total is multiplied by 100.
        /// </summary>
        public static byte[] GetRecordCountFP_62H(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[29];             // Cmd, StatusCode, CommandPassword, 4 x сумма
            byte StatusCode = 0x00;
            byte CommandPassword = 0x01;
            byte[] EmptySum = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };

            IKKM ikkm = new IKKM();
            ikkm.TryGetCurrentShiftInfo();

            double FiscalTotalSum = FiscalTotalSale;
            if (GB.Settings.DividePriceOn100)
            {
                FiscalTotalSum = FiscalTotalSum * 100;
            }
            GB.IKKMLogger("CMD=GetRecordCountFP_62H FiscalTotalSum=" + FiscalTotalSum.ToString());

            Header[1] = (byte)Data.Length;
            Data[0] = GET_RECORDCOUNT_FP;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;
            SetInt64_2Buffer(Data, 3, (long)FiscalTotalSum);
            Buffer.BlockCopy(EmptySum, 0, Data, 11, EmptySum.Length);
            Buffer.BlockCopy(EmptySum, 0, Data, 17, EmptySum.Length);
            Buffer.BlockCopy(EmptySum, 0, Data, 23, EmptySum.Length);

            return AssembleMessage(Header, Data);
        }

        /// <summary>
        /// Identical to XXX: a fixed 0x82 reply with status 0.
        /// </summary>
        public static byte[] XXX_155H(byte[] aCommandIN)
        {
            byte[] Header = { STX, 0x00 };          // STX, DataLength
            byte[] Data = new byte[3];              // Cmd, StatusCode, CommandPassword
            byte StatusCode = 0x00;
            byte CommandPassword = 0x01;

            Header[1] = (byte)Data.Length;
            Data[0] = RETURN_SALE;
            Data[1] = StatusCode;
            Data[2] = CommandPassword;

            return AssembleMessage(Header, Data);
        }
    }
}
