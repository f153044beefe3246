/*
 * Acts as the device end of a cash-register style serial link. A timer polls the port, and
 * ReadCommand parses single control bytes and STX frames; each valid frame is acknowledged and
 * handed to ProcessCommand on a background task. CurrentState drives the exchange: Idle after an
 * ENQ, Process while the task runs, SendAnswer once ReadCommandCycle has written the task's
 * result, and Idle again when the POS acknowledges it. That state, the port, the task and the last
 * response are all static and shared, and the timer path serialises access through a Monitor on
 * SerialPortSynchro. Init must run first, since it opens the port and starts polling.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace COM2IKKM
{
    /// <summary>
    /// Instances only start and stop polling; everything the protocol needs lives in static fields,
    /// so two instances would share one port and one state.
    /// </summary>
    public class A3_ShtrihMSerialListener
    {
        /// <summary>
        /// Link-level control bytes: STX opens a command frame, while ENQ, ACK and NAK travel alone
        /// and are answered or logged by ReadCommand.
        /// </summary>
        private const byte SH_DEV_STX = 0x02;
        private const byte SH_ENQ = 0x05;
        private const byte SH_ACK = 0x06;
        private const byte SH_NAK = 0x15;

        /// <summary>
        /// Command codes matched against the first payload byte of a frame in ProcessCommand; any
        /// code without a case there gets a not-serviced error reply.
        /// </summary>
        private const byte SH_GetECRStatusShort = 0x10;
        private const byte SH_GetECRStatus = 0x11;
        private const byte SH_PrintBoldString = 0x12;
        private const byte SH_Beep = 0x13;
        private const byte SH_SetExchangeParam = 0x14;
        private const byte SH_GetExchangeParam = 0x15;
        private const byte SH_PrintString = 0x17;
        private const byte SH_PrintDocHeader = 0x18;
        private const byte SH_GetCashReg = 0x1A;
        private const byte SH_GetOperationReg = 0x1B;
        private const byte SH_WriteTable = 0x1E;
        private const byte SH_ReadTable = 0x1F;
        private const byte SH_SetTime = 0x21;
        private const byte SH_SetDate = 0x22;
        private const byte SH_SetDateConfirm = 0x23;
        private const byte SH_CutCheck = 0x25;
        private const byte SH_ReadFontParameters = 0x26;
        private const byte SH_OpenDrawer = 0x28;
        private const byte SH_Outstretch = 0x29;
        private const byte SH_GetTableSchema = 0x2D;
        private const byte SH_GetFieldSchema = 0x2E;
        private const byte SH_PrintStringWithFont = 0x2F;
        private const byte SH_PrintReportWithoutCleaning = 0x40;
        private const byte SH_PrintReportWithCleaning = 0x41;
        private const byte SH_CashIncome = 0x50;
        private const byte SH_CashOutcome = 0x51;
        private const byte SH_GetRecordCountFP = 0x62;
        private const byte SH_Sale = 0x80;
        private const byte SH_Buy = 0x81;
        private const byte SH_ReturnSale = 0x82;
        private const byte SH_ReturnBuy = 0x83;
        private const byte SH_CloseCheck = 0x85;
        private const byte SH_Discount = 0x86;
        private const byte SH_CancelCheck = 0x88;
        private const byte SH_CheckSubTotal = 0x89;
        private const byte SH_OpenCheck = 0x8D;
        private const byte SH_ECT_ByShiftNumber = 0xA6;
        private const byte SH_EKLZ_c2reports = 0xAE;
        private const byte SH_Draw = 0xC1;
        private const byte SH_PrintBarCode = 0xC2;
        private const byte SH_OpenShift = 0xE0;
        private const byte SH_DeviceMetrics = 0xFC;

        /// <summary>
        /// Lock taken by ReadShtrihMPort so overlapping timer ticks never parse or write the port
        /// at the same time.
        /// </summary>
        private static object SerialPortSynchro = new object();
        /// <summary>
        /// Background job for the frame currently in Process state; ReadCommandCycle checks
        /// IsCompleted on each tick and reads Result once it has finished.
        /// </summary>
        private static Task<byte[]> IKKMRequest = null;
        private System.Timers.Timer _timer;
        /// <summary>
        /// Protocol state shared by the reader and the answer sender; it begins at Start, so the
        /// POS must send ENQ before any frame is accepted.
        /// </summary>
        private static ShtrihMState CurrentState = ShtrihMState.Start;
        /// <summary>
        /// Bytes of the last answer sent, kept so an ENQ received in SendAnswer state can send them
        /// again.
        /// </summary>
        private static byte[] LastResponce = null;
        /// <summary>
        /// Payload of the last accepted frame, used to build the hardware-error reply when
        /// delivering its answer fails.
        /// </summary>
        private static byte[] LastRcvCommand = null;
        /// <summary>
        /// Command byte of the most recently read frame, taken before the checksum is checked.
        /// </summary>
        private static int LastMessageID = 0; //последняя команда
        /// <summary>
        /// Time of the last frame that passed the checksum; CheckTimeout4Print measures idle time
        /// from it.
        /// </summary>
        private static DateTime LastTimeCommandReceive = DateTime.Now;
        /// <summary>
        /// The one port every static method reads and writes; null until OpenPort runs.
        /// </summary>
        private static SerialPort _sp = null;
        /// <summary>
        /// Opens the configured port, then starts polling; the 1000 ms given to the timer
        /// constructor is replaced by the configured interval before Start. OpenPort's result is
        /// not checked, so a failed open shows up later as the not-opened log in ReadCommand.
        /// </summary>
        public void Init()
        {
            //Открытие порта и установка параметров
            string com = GB.Settings.SerialPort;
            OpenPort(com);

            _timer = new System.Timers.Timer(1000);
            _timer.Elapsed += OnTimedEvent;
            _timer.Interval = GB.Settings.SerialListenerInterval;
            _timer.Start();
        }
        /// <summary>
        /// Stops polling only; the port stays open.
        /// </summary>
        public void Stop()
        {
            if (_timer != null)
                _timer.Stop();
        }
        /// <summary>
        /// Runs on a timer thread; while GB.IsRun is false the ticks do nothing, but the timer
        /// keeps firing.
        /// </summary>
        private static void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (GB.IsRun == true)
            {
                ReadShtrihMPort();
            }
        }
        private static void ReadShtrihMPort()
        {
            // Waits up to 3 seconds for the lock; if an earlier tick still holds it, this tick is
            // skipped rather than queued.
            if (!Monitor.TryEnter(SerialPortSynchro, 3000))
            {
                // Опрашиваем порт только если нет других обращений к ПОРТу
                return;
            }
            try
            {
                ReadCommandCycle();
            }
            catch (Exception exc)
            {
                // Exceptions are logged and swallowed so that later ticks keep polling.
                GB.ShtrihMLogger("<ReadShtrihMPort> error=" + exc.Message);
            }
            finally
            {
                // Released in finally so a failed cycle cannot leave the port locked for every
                // later tick.
                Monitor.Exit(SerialPortSynchro);
            }
        }
       
        

        /// <summary>
        /// Fixed settings: 115200 baud, 8 data bits, no parity, one stop bit, no flow control. The
        /// 5-second timeouts bound each blocking read inside a frame, so a frame cut short raises
        /// TimeoutException in ReadCommand instead of hanging the tick. On failure it logs and
        /// returns null, but _sp still holds the unopened port object.
        /// </summary>
        public SerialPort OpenPort(string aSerialPort)
        {
            try
            {
                _sp = new SerialPort(aSerialPort);
                _sp.BaudRate = 115200;      // 2400,4800, 9600, 115200
                _sp.Parity = Parity.None;      // No parity
                _sp.StopBits = StopBits.One;
                _sp.DataBits = 8;
                _sp.Handshake = Handshake.None; // Без управления потоком
                _sp.ReadTimeout = 5000;
                _sp.WriteTimeout = 5000;

                _sp.Open();
                return _sp;
            }
            catch (Exception ex)
            {
                GB.ShtrihMLogger("Инициализация ком-порта. Порт №" + aSerialPort + " не открыт! " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Reacts to each buffered byte as either a control byte or the start of a frame. Frames
        /// are read as STX, a length byte N, N payload bytes whose first is the command code, then
        /// an LRC byte. For example, 02 01 10 xx gives packetLen 1 and pData {0x10}, a short status
        /// request, which is accepted only if xx equals FrameLRC of that payload.
        /// </summary>
        public static void ReadCommand()
        {
            byte[] mCmdMessage = new byte[3];
            byte[] pData = null;
            int packetLen = 0;
            int lrc = 0;
            byte rcvByte = 0;
            Array.Clear(mCmdMessage, 0, mCmdMessage.Length);

            // Covers both a failed OpenPort and a port that was never opened.
            if ((_sp == null) || (!_sp.IsOpen))
            {
                GB.ShtrihMLogger("Serial port not opened!");
                return;
            }

            try
            {
                // Loops until the receive buffer is empty, so all frames and control bytes that
                // arrived between ticks are handled in this call.
                while (_sp.BytesToRead >= 1) 
                {
                    rcvByte = (Byte)_sp.ReadByte();

                    switch (rcvByte) 
                    {
                        case SH_ENQ: // Проверка связи с Pos.
                            {
                                GB.ShtrihMLogger("POS> ENQ <5>. CS=" + CurrentState.ToString());
                                // ENQ in Start or Idle moves the link to Idle and gets NAK,
                                // meaning no answer is pending; in Process nothing is sent, so the
                                // POS gets no reply while the command still runs.
                                if ((CurrentState == ShtrihMState.Idle) || (CurrentState == ShtrihMState.Start))
                                {
                                    CurrentState = ShtrihMState.Idle;
                                    ReturnNAK(); // Если Касса не инициализирована, или "занята" - просто отвечаем “NAK”
                                }
                                else
                                {
                                    // An answer is pending: confirm with ACK, then send all of
                                    // LastResponce again so a lost answer can be recovered.
                                    if (CurrentState == ShtrihMState.SendAnswer)
                                    {
                                        ReturnACK();
                                        GB.ShtrihMLogger("IKKM> DATA=<" + ShtrihMCommand.ToHexString(LastResponce) + ">");
                                        _sp.Write(LastResponce, 0, LastResponce.Length);
                                        WaitSndBytes(3000);
                                    }
                                }
                                break;
                            }
                        case SH_ACK: // Подтверждение для Pos-ящика, первой удачной отправки.
                            {
                                GB.ShtrihMLogger("POS> ACK <6>. CS=" + CurrentState.ToString());
                                // The POS has the answer, so the link returns to Idle; an ACK in
                                // any other state is only logged.
                                if (CurrentState == ShtrihMState.SendAnswer)
                                {
                                    CurrentState = ShtrihMState.Idle;
                                }
                                break;
                            }
                        case SH_NAK: // Ошибка при отправки
                            {
                                // Only logged; the answer is sent again only if the POS follows up
                                // with ENQ.
                                GB.ShtrihMLogger("POS> NAK <15>. CS=" + CurrentState.ToString());
                                break;
                            }
                        case SH_DEV_STX: // Команда Out.
                            {
                                // The length byte sizes the payload; a length of 0 gives an empty
                                // array, so pData[0] throws and the generic handler answers NAK.
                                packetLen = _sp.ReadByte();

                                pData = new byte[packetLen];
                                // ReadFully is given the port's Read method to fill all packetLen
                                // bytes of pData.
                                ShtrihMCommand.ReadFully(pData, _sp.Read);

                                LastMessageID = pData[0];

                                lrc = _sp.ReadByte();

                                GB.ShtrihMLogger("POS> CMD=" + LastMessageID.ToString() + " DATA=<" + ShtrihMCommand.ToHexString(pData) + ">");
                                // On a checksum mismatch the frame is discarded and the state is
                                // left unchanged.
                                if (lrc != ShtrihMCommand.FrameLRC(pData))
                                {
                                    ReturnNAK(); // Неверная контрольная сумма: Pos повторит команду
                                    break;
                                }
                                // SendPrintBuffer runs before every valid frame except PrintString
                                // and PrintStringWithFont, so a run of those two commands reaches
                                // ProcessCommand without that call in between. It runs before the
                                // state check, even for a frame that is then refused with NAK.
                                if((LastMessageID != SH_PrintString) && (LastMessageID != SH_PrintStringWithFont))
                                  ShtrihMCommand.SendPrintBuffer();
                                // Stamped for every valid frame, including ones refused below,
                                // which restarts the CheckTimeout4Print countdown.
                                LastTimeCommandReceive = DateTime.Now;
                                
                                // A new frame is accepted only in Idle or SendAnswer; in Start or
                                // Process it is refused with NAK.
                                if ((CurrentState == ShtrihMState.Idle) || (CurrentState == ShtrihMState.SendAnswer))
                                {
                                    GB.IKKMLogger("-");
                                    // Saved before the command runs so ReadCommandCycle can build
                                    // an error reply for it if delivering the answer fails.
                                    LastRcvCommand = pData;
                                    ReturnACK();
                                    // Process is set before the task starts, so a second frame
                                    // read in the same drain loop is refused.
                                    CurrentState = ShtrihMState.Process;

                                    // Returns at once; a later tick writes the answer in
                                    // ReadCommandCycle.
                                    RunAsyncCommand(pData, lrc);
                                }
                                else // На данный момент команда занята процессом печати
                                {
                                    ReturnNAK();
                                }
                                break;
                            }
                        default:
                            {
                                // Any other byte outside a frame is refused.
                                GB.ShtrihMLogger("POS> Unknown=" + rcvByte.ToString());
                                ReturnNAK();
                                break;
                            }
                    }
                }

            }
            catch (TimeoutException tex)
            {
                // A read timing out inside a frame drops the partial frame and answers NAK,
                // leaving the state as it was.
                GB.ShtrihMLogger("ReadCommand error TimeoutException=! " + tex.Message);
                ReturnNAK();
            }
            catch (Exception ex)
            {
                // Other failures, such as a zero-length payload, also end with NAK; bytes still
                // buffered after the failure are read on the next tick.
                GB.ShtrihMLogger("ReadCommand error! " + ex.Message);
                ReturnNAK();
            }
        }
        /// <summary>
        /// One timer tick: it first delivers a finished command's answer, then reads whatever the
        /// POS has sent. Because of this order, an ENQ waiting in the buffer already sees
        /// SendAnswer and is answered with ACK plus the answer.
        /// </summary>
        public static void ReadCommandCycle()
        {

            byte[] rcvData = null;
            try
            {
                // IKKMRequest is set here, because Process is only entered right before
                // RunAsyncCommand assigns it.
                if ((CurrentState == ShtrihMState.Process) && (IKKMRequest.IsCompleted == true))
                {
                    // The state switches before Result is read, so if the task faulted the state
                    // is already SendAnswer when the catch below supplies the error frame.
                    CurrentState = ShtrihMState.SendAnswer;
                    LastResponce = IKKMRequest.Result;
                    GB.ShtrihMLogger("IKKM> DATA=<" + ShtrihMCommand.ToHexString(LastResponce) + ">");
                    _sp.Write(LastResponce, 0, LastResponce.Length);
                    WaitSndBytes(3000);
                }
                ReadCommand();
            }
            catch (Exception ex)
            {
                // Any failure here, such as a faulted task or a write error, is answered with a
                // hardware-error frame for the last accepted command. That frame is stored as
                // LastResponce, so an ENQ resends it too.
                rcvData = ShtrihMCommand.ReturnERROR(LastRcvCommand, ShtrihMCommand.SH_ERROR_HARDWARE);
                LastResponce = rcvData;
                _sp.Write(rcvData, 0, rcvData.Length);
                WaitSndBytes(1000);
                GB.ShtrihMLogger("ReadCommandCycle error=" + ex.Message);
                GB.ShtrihMLogger("IKKM> DATA=<" + ShtrihMCommand.ToHexString(rcvData) + ">");
            }
        }
        /// <summary>
        /// Dispatches on the first payload byte to the matching ShtrihMCommand builder and returns
        /// the bytes that will be written to the port as the answer. It runs on the background
        /// task, outside SerialPortSynchro. Codes without a case are logged and answered with a
        /// not-serviced error built from the request.
        /// </summary>
        public static byte[] ProcessCommand(byte []aCommandData, int aLRC)
        {
            int cmdID = 0;
           
            cmdID = aCommandData[0]; 
            byte[] rcvData = null;
            switch (cmdID)
            {
                case SH_DeviceMetrics:  // Получить тип устройства
                    rcvData = ShtrihMCommand.GetDeviceMetrics_FCH();
                    break;
                case SH_GetECRStatus: // 11H Запрос состояния ККМ  
                    rcvData = ShtrihMCommand.GetECRStatus_11H();
                    break;
                case SH_Beep: // 13H Гудок подключенного устройства
                    rcvData = ShtrihMCommand.Beep_13H();
                    break;
                case SH_GetECRStatusShort: // 10H Запрос состояния ККМ  
                    rcvData = ShtrihMCommand.GetECRStatusShort_10H();
                    break;
                case SH_GetOperationReg: // GetOperationReg (1BH)
                    rcvData = ShtrihMCommand.GetOperationReg_1BH(aCommandData);
                    break;
                case SH_ReadTable: // ReadTable (1FH)
                    rcvData = ShtrihMCommand.ReadTable_1FH(aCommandData);                    
                    break;
                case SH_GetTableSchema: // GetTableSchema (2DH)
                    rcvData = ShtrihMCommand.GetTableSchema_2DH(aCommandData);
                    break;
                case SH_GetFieldSchema: // GetFieldSchema (2EH)
                    rcvData = ShtrihMCommand.GetFieldSchema_2EH(aCommandData);
                    break;
                case SH_PrintStringWithFont: // (2FH). Печать строки.
                    rcvData = ShtrihMCommand.PrintStringWithFont_2FH(aCommandData);
                    break;
                case SH_PrintString: // PrintString (17H) . Печать строки.
                    rcvData = ShtrihMCommand.PrintString_17H(aCommandData);
                    break;
                case SH_PrintDocHeader: // PrintDocHeader . Печать шапки НЕФИСКАЛЬНОГО документа.
                    rcvData = ShtrihMCommand.PrintDocHeader_18H(aCommandData);
                    break;
                case SH_PrintBoldString: // PrintBoldString. Печать жирной строки.
                    rcvData = ShtrihMCommand.PrintBoldString_12H(aCommandData);
                    break;
                
                case SH_OpenCheck: // OpenCheck (8DH) . Открыть чек
                    rcvData = ShtrihMCommand.OpenCheck_8DH(aCommandData);
                    break;
                case SH_Sale: //Sale (80H)  . Продажа.
                    rcvData = ShtrihMCommand.Sale_80H(aCommandData);
                    break;
                case SH_Discount: //Discount (86H)  . Скидка.
                    rcvData = ShtrihMCommand.Discount_86H(aCommandData);
                    break;
                
                case SH_Buy: //Buy (81H) . Покупка.
                    rcvData = ShtrihMCommand.Buy_0x81H(aCommandData);
                    break;
                case SH_ReturnSale: //ReturnSale (82H) . Возврат продажи.
                    rcvData = ShtrihMCommand.ReturnSale_0x82H(aCommandData);
                    break;
                case SH_ReturnBuy: //ReturnBuy (83H) . Возврат покупки.
                    rcvData = ShtrihMCommand.ReturnBuy_0x83H(aCommandData);
                    break;
                case SH_CloseCheck: //CloseCheck (85H) . Закрыть чек.
                    rcvData = ShtrihMCommand.CloseCheck_85H(aCommandData);
                    break;
                case SH_CheckSubTotal: //CheckSubTotal (89H) . Подытог чека.
                    rcvData = ShtrihMCommand.CheckSubTotal_89H(aCommandData);
                    break;
                case SH_PrintReportWithoutCleaning: // Печать отчета без гашения
                    rcvData = ShtrihMCommand.PrintReportWithoutCleaning_40H(aCommandData);
                    break;
                case SH_PrintReportWithCleaning: // Печать отчета с гашением
                    rcvData = ShtrihMCommand.PrintReportWithCleaning_41H(aCommandData);
                    break;
                case SH_ECT_ByShiftNumber: // Печать отчета с гашением по номеру смены
                    rcvData = ShtrihMCommand.ECT_ByShiftNumber_A6H(aCommandData);
                    break;
                case SH_EKLZ_c2reports: // Печать отчета ЭКЛЗ по коду 
                    rcvData = ShtrihMCommand.EKLZ_ByCode2Report_AEH(aCommandData);
                    break;
                case SH_SetExchangeParam: // Запись параметра обмена
                    rcvData = ShtrihMCommand.SetExchangeParam_14H(aCommandData);
                    break;
                case SH_GetExchangeParam: // Чтение параметра обмена
                    rcvData = ShtrihMCommand.GetExchangeParam_15H(aCommandData);
                    break;
                case SH_ReadFontParameters: // Получить параметры шрифта
                    rcvData = ShtrihMCommand.ReadFontParmeter_26H(aCommandData);
                    break;
                case SH_WriteTable: // Записать таблицу
                    rcvData = ShtrihMCommand.WriteTable_1EH(aCommandData); 
                    break;
                case SH_SetTime: // Установка времени ККМ
                    rcvData = ShtrihMCommand.SetTime_21H(aCommandData); 
                    break;
                case SH_SetDate: // Установка даты ККМ
                    rcvData = ShtrihMCommand.SetDate_22H(aCommandData); 
                    break;
                case SH_SetDateConfirm: // Подтверждение установки даты ККМ
                    rcvData = ShtrihMCommand.SetDateConfirm_23H(aCommandData);
                    break;
                case SH_GetCashReg: // Запрос денежного регистра
                    rcvData = ShtrihMCommand.GetCashReg_1AH(aCommandData); 
                    break;
                case SH_CashIncome: // 50 Внесение
                    {
                        rcvData = ShtrihMCommand.CashIncome_50H(aCommandData); 
                    }
                    break;
                case SH_CashOutcome: // 51 Выплата
                    {
                        rcvData = ShtrihMCommand.CashOutcome_51H(aCommandData); 
                    }
                    break;
                case SH_CutCheck: // 25 Отрезка чека.
                    {
                        rcvData = ShtrihMCommand.CutCheck_25H(aCommandData); 
                    }
                    break;
                case SH_OpenDrawer: // 28 Открыть денежный ящик.
                    {
                        rcvData = ShtrihMCommand.OpenDrawer_28H(aCommandData); 
                    }
                    break;
                case SH_Outstretch: // 29 Отход.
                    {
                        rcvData = ShtrihMCommand.Outstretch_29H(aCommandData);
                    }
                    break;
                case SH_CancelCheck: // 88 Аннулирование чека.
                    {
                        rcvData = ShtrihMCommand.CancelCheck_88H(aCommandData);
                    }
                    break;
                case SH_GetRecordCountFP: // 62 Запрос количества записей ФП.
                    {
                        rcvData = ShtrihMCommand.GetRecordCountFP_62H(aCommandData);
                    }
                    break;
                case SH_Draw: // Вывод на дисплей покупателя
                    rcvData = ShtrihMCommand.Draw_C1H(aCommandData); 
                    break;
                case SH_PrintBarCode: // Печать штрих-кода
                    rcvData = ShtrihMCommand.PrintBarCode_C2H(aCommandData); 
                    break;
                case SH_OpenShift: // открыть смену
                    rcvData = ShtrihMCommand.OpenShift_E0H(aCommandData); 
                    break;
                default:
                    GB.IKKMLogger("======================== CMD=" + cmdID.ToString() + " not serviced. ====================================================");
                    rcvData = ShtrihMCommand.ReturnERROR(aCommandData, ShtrihMCommand.SH_ERROR_NOT_SERVICED);
                    break;
            }

            return rcvData;
        }
        /// <summary>
        /// Creates the task unstarted and then starts it on the default scheduler. The stored
        /// reference replaces the previous one, which has already been consumed, since frames are
        /// accepted only outside Process.
        /// </summary>
        public static void RunAsyncCommand(byte[] aCommandData, int aLRC)
        {
            IKKMRequest = new Task<byte[]>(() =>
            {
                return ProcessCommand(aCommandData, aLRC);
            });

            IKKMRequest.Start();
        }
        /// <summary>
        /// Writes the whole buffer without waiting for it to drain.
        /// </summary>
        private static void Write2COM(byte[] aBuffer)
        {
            _sp.Write(aBuffer, 0, aBuffer.Length);
        }
        /// <summary>
        /// Sends one ACK byte and waits up to 3 s for the transmit buffer to empty before
        /// returning; the log shows the state before any change the caller makes next.
        /// </summary>
        private static void ReturnACK()
        {
            GB.ShtrihMLogger("IKKM> ACK <6>. CS=" + CurrentState.ToString());
            byte[] sendData = new byte[1];
            sendData[0] = SH_ACK;
            _sp.Write(sendData, 0, sendData.Length);
            WaitSndBytes(3000);
        }
        /// <summary>
        /// Same as ReturnACK, but sends NAK.
        /// </summary>
        private static void ReturnNAK()
        {
            GB.ShtrihMLogger("IKKM> NAK <15>. CS=" + CurrentState.ToString());
            byte[] sendData = new byte[1];
            sendData[0] = SH_NAK;
            _sp.Write(sendData, 0, sendData.Length);
            WaitSndBytes(3000);
        }


        /// <summary>
        /// Flushes the print buffer after a quiet spell: if more than aTimeOut ms have passed since
        /// the last valid frame and ShtrihMCommand.CheckData is null, SendPrintBuffer runs and the
        /// clock restarts. With aTimeOut 2000 and the last frame 2.5 s ago it flushes; at 1.5 s it
        /// does nothing.
        /// </summary>
        public static void CheckTimeout4Print(int aTimeOut)
        {
            if (( DateTime.Now - LastTimeCommandReceive).TotalMilliseconds > aTimeOut)
            {
                if (ShtrihMCommand.CheckData == null)
                {
                    ShtrihMCommand.SendPrintBuffer();
                    LastTimeCommandReceive = DateTime.Now;
                }
            }
        }
        /// <summary>
        /// Spins without sleeping until at least one byte is buffered; returns false if none
        /// arrives within aTimeOut ms.
        /// </summary>
        public static Boolean WaitRcvBytes(int aTimeOut)
        {
            DateTime lastTime = DateTime.Now;
            while (_sp.BytesToRead == 0)
            {
                if ((DateTime.Now - lastTime).TotalMilliseconds > aTimeOut)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Spins until the transmit buffer is empty; returns false after aTimeOut ms with bytes
        /// still pending. Callers here ignore the result, so a stuck transmit only costs the wait.
        /// </summary>
        public static Boolean WaitSndBytes(int aTimeOut)
        {
            DateTime lastTime = DateTime.Now;
            while (_sp.BytesToWrite != 0)
            {
                if ((DateTime.Now - lastTime).TotalMilliseconds > aTimeOut)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
