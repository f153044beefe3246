/*
 * Low-level helpers for the reply builders. They write integers, dates, times and status flags
 * into frame buffers at given offsets, and convert text to and from windows-1251 bytes. They also
 * pack factory numbers two digits per byte, match print lines against configured keyword lists and
 * compute the LRC that closes every frame. Integer writers use BitConverter's byte order and copy
 * into the caller's buffer, which must be long enough.
 */
using System;
using System.Text;

namespace COM2IKKM
{
    public static partial class ShtrihMCommand
    {
        /// <summary>
        /// Pads the digit string with a leading zero to an even length, then packs each pair into
        /// one byte with the first digit in the low nibble. Example: "1234567" becomes "01234567"
        /// and then 10 32 54 76 00 00 00. More than 14 digits overflow the seven-byte buffer, a
        /// non-digit makes Convert.ToByte throw, and a string shorter than two characters throws at
        /// the index read.
        /// </summary>
        public static byte[] FactorySerialNumber2Array(string aFactoryNumber) // Конвертируем строковый заводской номер ККМ в числовой маасив
        {
                // число должно быть 14 знаков но аресивается 13 возможно (потом хоз.орган увеличит до 14)???
                string str_temp = aFactoryNumber.PadLeft(aFactoryNumber.Length + aFactoryNumber.Length % 2, '0');

            byte[] buf = new byte[7];
            byte t;
            char SecondChar = str_temp[1];

                int i2 = 0;
                for (int i = 0; i < str_temp.Length; i+=2)
                {
                    t = Convert.ToByte(str_temp.Substring(i, 1));  // сразу тетрада (4 бита) с младшими битами
                    buf[i2] = t; // выделяем здесь освобождаем
                    t = Convert.ToByte(str_temp.Substring(i + 1, 1)); //+2
                    buf[i2] = (byte)(buf[i2] | (t << 4));  // сдвиг на 4 и добав
                    i2++;
                }
            
            return buf;
        }

        /// <summary>
        /// Packs from the end of the string, with each pair's last digit in the low nibble, giving
        /// the number in little-endian order. Example: "1234567" becomes 67 45 23 01 00 00 00. It
        /// has the same limits as FactorySerialNumber2Array.
        /// </summary>
        public static byte[] FactorySerialNumber2ArrayRevers(string aFactoryNumber) // Конвертируем строковый заводской номер ККМ в числовой массив в обратном порядке со старших битов
        {
            // число должно быть 14 знаков но аресивается 13 возможно (потом хоз.орган увеличит до 14)???
            aFactoryNumber = aFactoryNumber.PadLeft(aFactoryNumber.Length + aFactoryNumber.Length % 2, '0');
            char SecondChar = aFactoryNumber[1];
            byte[] buf = new byte[7];
            byte t;
            int i2 = 0;
            for (int i = aFactoryNumber.Length - 1; i >= 0; i -= 2)
            {
                t = Convert.ToByte(aFactoryNumber.Substring(i, 1));  // сразу тетрада (4 бита) с младшими битами
                buf[i2] = t; // выделяем здесь освобождаем
                t = Convert.ToByte(aFactoryNumber.Substring(i - 1, 1)); //+2
                buf[i2] = (byte)(buf[i2] | (t << 4));  // сдвиг на 4 и добав
                i2++;
            }

            return buf;
        }

        /// <summary>
        /// True when the line contains the run of equals signs in the literal.
        /// </summary>
        public static bool CheckString4FrontolDivider(string aTextString)
        {
            // признак конца аптеки или начала  - ===============
            int SubStrPos = 0;
            SubStrPos = aTextString.IndexOf("======================");
            if (SubStrPos >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Case-sensitive test for the configured header keyword. An empty keyword matches every
        /// line, since IndexOf of an empty string returns 0, and a null keyword throws.
        /// </summary>
        public static bool CheckString4CheckHeader(string aTextString)
        {
            int SubStrPos = 0;
            SubStrPos = aTextString.IndexOf(GB.Settings.KeyWordCheckHeader);
            if (SubStrPos >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The same test for the body keyword, with the same empty and null cases.
        /// </summary>
        public static bool CheckString4CheckBody(string aTextString)
        {
            int SubStrPos = 0;
            SubStrPos = aTextString.IndexOf(GB.Settings.KeyWordCheckBody);
            if (SubStrPos >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive through ToUpper on both sides, which follows the current culture. Empty
        /// entries are skipped so they do not match every line. A true result makes
        /// PrintString_Common leave the line out of the receipt and PrintBuffer.
        /// </summary>
        public static bool CheckString4Exception(string aTextString)        // проверка на строки - исключения
        {
            string TextPart = aTextString.ToUpper();
            bool Result = false;

            string NewWord="";
            int SubStrPos = 0;

            for (int i = 0; i < GB.Settings.LST_ExceptionWord.Length; i++)
            {
                NewWord = GB.Settings.LST_ExceptionWord[i].ToUpper();
                if (NewWord == "")        // пропускаем пустые строки
                {
                    continue;
                }
                SubStrPos = TextPart.IndexOf(NewWord);
                if (SubStrPos >= 0)
                {
                    return true;
                }
            }
            return Result;
        }

        /// <summary>
        /// Writes day, month and year minus 2000 as three bytes, so the year 2024 is stored as
        /// 0x18. Years before 2000 wrap in the byte cast, so 1999 gives 0xFF.
        /// </summary>
        public static void SetDate_2Buffer(byte[] aMessage, int aStartPos, DateTime aData)
        {
            int d = aData.Day;
            int m = aData.Month;
            int y = aData.Year-2000;

            aMessage[aStartPos] = (byte)d;
            aMessage[aStartPos+1] = (byte)m;
            aMessage[aStartPos+2] = (byte)y;
        }

        /// <summary>
        /// Writes hour (0-23), minute and second as three bytes.
        /// </summary>
        public static void SetTime_2Buffer(byte[] aMessage, int aStartPos, DateTime aData)
        {
            int h = aData.Hour;
            int m = aData.Minute;
            int s = aData.Second;
            aMessage[aStartPos] = (byte)h;
            aMessage[aStartPos + 1] = (byte)m;
            aMessage[aStartPos + 2] = (byte)s;
        }

        /// <summary>
        /// Copies the two bytes BitConverter gives, low byte first on little-endian hosts: 392
        /// gives 88 01.
        /// </summary>
        public static void SetInt16_2Buffer(byte[] aMessage, int aStartPos, ushort aData)
        {
            byte[] InitInt = BitConverter.GetBytes(aData);
            Buffer.BlockCopy(InitInt, 0, aMessage, aStartPos, InitInt.Length);
        }

        /// <summary>
        /// Same as SetInt16_2Buffer, but for four bytes.
        /// </summary>
        public static void SetInt32_2Buffer(byte[] aMessage, int aStartPos, uint aData)
        {
            byte[] InitInt = BitConverter.GetBytes(aData);
            Buffer.BlockCopy(InitInt, 0, aMessage, aStartPos, InitInt.Length);
        }        
        
        /// <summary>
        /// Copies only the first six of the eight bytes, which on a little-endian host are the low
        /// 48 bits. Larger values lose their top bytes.
        /// </summary>
        public static void SetInt64_2Buffer(byte[] aMessage, int aStartPos, Int64 aData)
        {
            byte[] InitInt = BitConverter.GetBytes(aData);
            Buffer.BlockCopy(InitInt, 0, aMessage, aStartPos, 6);
        }

        /// <summary>
        /// Writes the eight raw IEEE 754 bytes of aData.
        /// </summary>
        public static void SetDouble_2Buffer(byte[] aMessage, int aStartPos, double aData)
        {
            byte[] InitInt = BitConverter.GetBytes(aData);
            Buffer.BlockCopy(InitInt, 0, aMessage, aStartPos, InitInt.Length);
        }

        /// <summary>
        /// Writes the four raw IEEE 754 bytes of aData.
        /// </summary>
        public static void SetSingle_2Buffer(byte[] aMessage, int aStartPos, float aData)
        {
            byte[] InitInt = BitConverter.GetBytes(aData);
            Buffer.BlockCopy(InitInt, 0, aMessage, aStartPos, InitInt.Length);
        }

        /// <summary>
        /// Casts to uint before writing, so the fraction is dropped: 12.7 is written as 0C 00 00
        /// 00.
        /// </summary>
        public static void SetFloat_2Buffer(byte[] aMessage, int aStartPos, float aData)
        {
            byte[] InitInt = BitConverter.GetBytes((uint)aData);
            Buffer.BlockCopy(InitInt, 0, aMessage, aStartPos, InitInt.Length);
        }

        /// <summary>
        /// Builds upper-case hex, two characters per byte: 1F A0 gives "1FA0".
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            char[] hexChars = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int b = bytes[i];
                hexChars[i * 2] = hexDigits[b >> 4];
                hexChars[i * 2 + 1] = hexDigits[b & 0x0F];
            }
            return new string(hexChars);
        }

        /// <summary>
        /// Writes every encoded byte at aStartPos with no length prefix or terminator, so the
        /// target must have room for the whole string.
        /// </summary>
        public static void StrToByteArray(byte[] aMessage, int aStartPos, string str)
        {
            System.Text.Encoding Encoding1251 = System.Text.Encoding.GetEncoding("windows-1251");
            byte[] ResultByte = Encoding1251.GetBytes(str);
            Buffer.BlockCopy(ResultByte, 0, aMessage, aStartPos, ResultByte.Length);
        }

        /// <summary>
        /// Decodes aLength bytes from aStartPos. Zero padding comes back as '\0' characters, which
        /// the callers strip.
        /// </summary>
        public static string BufferToString(byte[] aMessage, int aStartPos, int aLength) // Конвертер обратно - массив в стрингу в кодировке 1251
        {
            System.Text.Encoding Encoding1251 = System.Text.Encoding.GetEncoding("windows-1251");
            return Encoding1251.GetString(aMessage, aStartPos, aLength);
        }

        /// <summary>
        /// XOR toggles the bits, so on a zeroed buffer it sets bits 1, 4, 5 and 7 of the first byte
        /// (0xB2) and bit 1 of the second (0x02). A second call on the same bytes clears them
        /// again.
        /// </summary>
        public static void SetFlag_2Buffer(byte[] aMessage, int aStartPos)
        {
            aMessage[aStartPos] = (byte)(aMessage[aStartPos] ^ (byte)(1 << 1));
            aMessage[aStartPos] = (byte)(aMessage[aStartPos] ^ (byte)(1 << 4));
            aMessage[aStartPos] = (byte)(aMessage[aStartPos] ^ (byte)(1 << 5));        // так как фактически мы в режиме 24 часов то проверка будет в closecheck логике команд
            aMessage[aStartPos] = (byte)(aMessage[aStartPos] ^ (byte)(1 << 7));
            aMessage[aStartPos+1] = (byte)(aMessage[aStartPos+1] ^ (byte)(1 << 1));
        }

        /// <summary>
        /// Toggles bits 0-2 (0x07 on a zero byte), then bit 6 while the shift is not closed and bit
        /// 7 once GB.ECRStatus.m_Gone24Hour is set. An open shift past 24 hours gives 0xC7.
        /// </summary>
        public static void SetMemoryFlag_2Buffer(byte[] aMessage, int aStartPos)
        {
            aMessage[aStartPos] = (byte)(aMessage[aStartPos] ^ (byte)(1 << 0));
            aMessage[aStartPos] = (byte)(aMessage[aStartPos] ^ (byte)(1 << 1));
            aMessage[aStartPos] = (byte)(aMessage[aStartPos] ^ (byte)(1 << 2));
            if (!GB.ECRStatus.m_ShiftClosed)
            {
                aMessage[aStartPos] = (byte)(aMessage[aStartPos] ^ (byte)(1 << 6));             // семен есть      - EKLZ
            }
            if (GB.ECRStatus.m_Gone24Hour)
            {
                aMessage[aStartPos] = (byte)(aMessage[aStartPos] ^ (byte)(1 << 7));             // 24 часа      - EKLZ
            }
        }

        /// <summary>
        /// Drops the first six characters of the IKKM serial number and parses the rest as UInt32.
        /// A value under six characters, a non-numeric rest, or a number above 4294967295 throws.
        /// </summary>
        public static void SetSerialNumber_2Buffer(byte[] aMessage, int aStartPos, IKKM aikkm)
        {
            UInt32 SerialNumber = 0;

            String SerialNumber0 = "";
            SerialNumber0 = aikkm.GetSerialNumber();
            
            SerialNumber0 = SerialNumber0.Substring(6); // обрезали годы и смены что бы получить заводской номер       
            SerialNumber = Convert.ToUInt32(SerialNumber0);

            SetInt32_2Buffer(aMessage, aStartPos, SerialNumber);
        }

        /// <summary>
        /// Fills the six bytes starting at aStartPos with 0xFF.
        /// </summary>
        public static void SetINN_2Buffer(byte[] aMessage, int aStartPos)  // полностью отключаем влияния этого поля на проверку ИНН и заводского номера ККМ
        {
            aMessage[aStartPos] = 255;
            aMessage[aStartPos + 1] = 255;
            aMessage[aStartPos + 2] = 255;
            aMessage[aStartPos + 3] = 255;
            aMessage[aStartPos + 4] = 255;
            aMessage[aStartPos + 5] = 255;
        }

        /// <summary>
        /// Reads four bytes at aStartPos as an Int32 in BitConverter order; the buffer needs four
        /// bytes from there.
        /// </summary>
        public static int GetInt32_FromBuffer(byte[] aMessage, int aStartPos)
        {
            int res;
            byte[] InitInt = new byte[4];
            Buffer.BlockCopy(aMessage, aStartPos, InitInt, 0, InitInt.Length);
            res = BitConverter.ToInt32(aMessage, aStartPos);
            return res;
        }

        /// <summary>
        /// Returns a four-byte body with no STX, length or LRC: command 0x15, status 0 and two
        /// fixed bytes.
        /// </summary>
        public static byte[] GetExchangeParam_15H_Resp()
        {
            byte BoudRaiteValue = 0x06; byte StopBitValue = 0xf9;
            byte[] Resp = new byte[4] { SH_GET_EXCHANGE_PARAM_15H, 0x00, BoudRaiteValue, StopBitValue};
            return Resp;
        }

        /// <summary>
        /// Calls aRead until aBuffer is full or the line gives no more bytes (Read returns 0), as
        /// one Read may return only part of a frame.
        /// </summary>
        public static void ReadFully(byte[] aBuffer, Func<byte[], int, int, int> aRead)
        {
            // Each pass adds the read count to the offset and asks only for the bytes still
            // missing. The method returns nothing, so when a read gives 0 early, the rest of
            // aBuffer is left unchanged and the caller is not told.
            for (int readCount = 0, lastRead = 1; (readCount < aBuffer.Length) && (lastRead > 0); readCount += lastRead)
                lastRead = aRead(aBuffer, readCount, aBuffer.Length - readCount);
        }

        /// <summary>
        /// The check byte of a frame that carries aData: the LRC that AssembleMessage appends.
        /// </summary>
        public static byte FrameLRC(byte[] aData)
        {
            // Builds a whole frame only to read its LRC at index aData.Length + 2; for C1 00 01
            // that is 0xC3. For a body longer than 255 bytes the length byte wraps, and the
            // wrapped value goes into the LRC.
            return AssembleMessage(new byte[] { STX, (byte)aData.Length }, aData)[aData.Length + 2];
        }

        /// <summary>
        /// XORs every byte between STX and the final LRC slot, so the length byte and the body
        /// count but STX does not. Example: 02 03 13 00 01 _ gives 0x11. Arrays of fewer than three
        /// bytes give 0.
        /// </summary>
        public static byte CalcLRC(byte[] aData)
        {
            byte LRCByte;
            byte LRC = 0x00;
            for (int i = 1; i < aData.Length - 1; i++)  // 02(STX) пропускаем и последний байт не имеет смысла
            {
                LRCByte = aData[i];
                LRC ^= LRCByte;
            }
            return LRC;
        }

        /// <summary>
        /// Returns a two-byte body, the command and status 0, without STX, length or LRC.
        /// </summary>
        public static byte[] ResponseOK(byte aCommand)
        {
            byte[] Resp = { aCommand, 0x00 };
            return Resp;
        }

        /// <summary>
        /// Same as ResponseOK, with the error code in place of 0.
        /// </summary>
        public static byte[] ResponseERROR(byte aCommand, byte aError)
        {
            byte[] Resp = { aCommand, aError };
            return Resp;
        }

        /// <summary>
        /// windows-1251 gives one byte per character, which the fixed-width name fields and length
        /// bytes depend on.
        /// </summary>
        public static byte[] Get1251EncodingBuffer(string aData)        // Конверт из стрингу в массив ВНИМАНИЕ Конвертит в 1251
        {
            // Конвертируем кириллицу в массив
            System.Text.Encoding Encoding1251 = System.Text.Encoding.GetEncoding("windows-1251");
            byte[] ResultByte = Encoding1251.GetBytes(aData);
            return ResultByte;
        }

        /// <summary>
        /// Encodes with Encoding.Default, whose code page depends on the runtime and the system.
        /// The same string can therefore give different checksums on different machines.
        /// </summary>
        public static byte[] CRC32(string aData)        // CRC32
        {
            byte[] bs;
            byte[] SourceBuffer = System.Text.Encoding.Default.GetBytes(aData);
            bs = _CRC32.ComputeChecksumBytes(SourceBuffer);
            return bs;
        }

        /// <summary>
        /// The same checksum, returned as upper-case hex with no separators.
        /// </summary>
        public static string CRC32_ToString(string aData)        // CRC32
        {
            byte[] bs;
            byte[] SourceBuffer = System.Text.Encoding.Default.GetBytes(aData);
            bs = _CRC32.ComputeChecksumBytes(SourceBuffer);
            return ByteArray2HexStr(bs);
        }        

        /// <summary>
        /// BitConverter.ToString gives "1F-A0"; removing the dashes leaves "1FA0".
        /// </summary>
        public static string ByteArray2HexStr(byte[] aData)
        {
            string str = BitConverter.ToString(aData);
            return str.Replace("-", "");
        }
    }
}
