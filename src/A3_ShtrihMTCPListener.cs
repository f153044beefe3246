/*
 * Serves the same control-byte and framed command protocol over TCP, to one client at a time. Each
 * timer tick takes a Monitor lock, makes sure a client is connected (blocking in AcceptTcpClient
 * if none is), and handles at most one incoming control byte or frame. Unlike the serial listener,
 * commands run synchronously: ProcessCommand is called inline, its reply is written straight after
 * the ACK, and the state moves to SendAnswer in the same call. The listener, client, stream, state
 * and last reply are all static, and Init must run before ticks can do anything.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace COM2IKKM
{
    /// <summary>
    /// Instances own only the timer; the listener, the connection and the protocol state are
    /// static.
    /// </summary>
    public class A3_ShtrihMTCPListener
    {
        /// <summary>
        /// Control bytes handled as in the serial listener: STX opens a frame, while ENQ, ACK and
        /// NAK stand alone.
        /// </summary>
        private const byte SH_DEV_STX = 0x02;
        private const byte SH_ENQ = 0x05;
        private const byte SH_ACK = 0x06;
        private const byte SH_NAK = 0x15;

        /// <summary>
        /// Command codes recognised by ProcessCommand here, a smaller set than the serial
        /// listener's; any other code is answered with a not-serviced error.
        /// </summary>
        private const byte SH_GetECRStatusShort = 0x10;
        private const byte SH_GetECRStatus = 0x11;
        private const byte SH_Beep = 0x13;
        private const byte SH_SetExchangeParam = 0x14;
        private const byte SH_GetExchangeParam = 0x15;
        private const byte SH_PrintString = 0x17;
        private const byte SH_GetCashReg = 0x1A;
        private const byte SH_GetOperationReg = 0x1B;
        private const byte SH_WriteTable = 0x1E;
        private const byte SH_ReadTable = 0x1F;
        private const byte SH_SetTime = 0x21;
        private const byte SH_CutCheck = 0x25;
        private const byte SH_ReadFontParameters = 0x26;
        private const byte SH_OpenDrawer = 0x28;
        private const byte SH_GetTableSchema = 0x2D;
        private const byte SH_GetFieldSchema = 0x2E;
        private const byte SH_PrintStringWithFont = 0x2F;
        private const byte SH_PrintReportWithoutCleaning = 0x40;
        private const byte SH_PrintReportWithCleaning = 0x41;
        private const byte SH_CashIncome = 0x50;
        private const byte SH_CashOutcome = 0x51;
        private const byte SH_Sale = 0x80;
        private const byte SH_Buy = 0x81;
        private const byte SH_ReturnSale = 0x82;
        private const byte SH_ReturnBuy = 0x83;
        private const byte SH_CloseCheck = 0x85;
        private const byte SH_CancelCheck = 0x88;
        private const byte SH_CheckSubTotal = 0x89;
        private const byte SH_OpenCheck = 0x8D;
        private const byte SH_ECT_ByShiftNumber = 0xA6;
        private const byte SH_Draw = 0xC1;
        private const byte SH_PrintBarCode = 0xC2;
        private const byte SH_OpenShift = 0xE0;
        private const byte SH_DeviceMetrics = 0xFC;

        /// <summary>
        /// Keeps overlapping timer ticks from reading the stream or accepting a connection at the
        /// same time.
        /// </summary>
        private static object SerialPortSynchro = new object();
        /// <summary>
        /// The listener, the single accepted client and its stream; CheckConnection replaces the
        /// client and stream when the connection is no longer established.
        /// </summary>
        private static TcpListener server = null;
        private static TcpClient COMClient = null;
        private static NetworkStream stream = null;
        private System.Timers.Timer _timer;
        /// <summary>
        /// Reset to Start on each new connection, so every client has to send ENQ before its frames
        /// are accepted.
        /// </summary>
        private static ShtrihMState CurrentState = ShtrihMState.Start;
        /// <summary>
        /// The last answer sent, resent in full when ENQ arrives in SendAnswer state.
        /// </summary>
        private static byte[] LastResponce = null;
        private static byte[] LastRcvCommand = null;
        /// <summary>
        /// Listens on every local interface on the configured port, then starts the timer; the 50
        /// ms given to the constructor is overwritten by the configured interval. If the listener
        /// cannot start, the exception leaves Init before the timer starts.
        /// </summary>
        public void Init()
        {
            _timer = new System.Timers.Timer(50);
            _timer.Elapsed += OnTimedEvent;
            _timer.Interval = GB.Settings.SerialListenerInterval;

            Int32 port = GB.Settings.ListenerPort;
            IPAddress localAddr = IPAddress.Any;

            server = new TcpListener(localAddr, port);
            server.Start();

            _timer.Start();
        }
        /// <summary>
        /// Timer callback on a pool thread; it does nothing while GB.IsRun is false.
        /// </summary>
        private static void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (GB.IsRun == true)
            {
                ReadShtrihMPort();
            }
        }
        /// <summary>
        /// Returns true at once when the current client's connection is still Established.
        /// Otherwise it closes the old client and blocks in AcceptTcpClient until a new one
        /// connects, all while the caller holds SerialPortSynchro, so later ticks wait up to 3 s
        /// for the lock and then give up. Any exception, including one from a stopped listener, is
        /// logged and returns false, so the tick skips reading.
        /// </summary>
        public static bool CheckConnection()
        {
            try
            {
                if ((COMClient != null) && isClientConnected(COMClient))
                {
                    return true;
                }

                if (COMClient != null)
                   COMClient.Close();

                GB.IKKMLogger("CheckConnection <Ожидание соединения>");
                //Соединение клиента с сервером
                COMClient = server.AcceptTcpClient();
                // Disables Nagle's algorithm so the one-byte ACK and NAK replies go out
                // immediately instead of being held for coalescing.
                COMClient.NoDelay = true;
                stream = COMClient.GetStream();
                // A fresh client starts the handshake from scratch.
                CurrentState = ShtrihMState.Start;
                GB.IKKMLogger("CheckConnection <Соединение установлено!>");
                return true;
            }
            catch (Exception ex)
            {
                GB.IKKMLogger("CheckConnection error=" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Stops polling, stops the listener and closes the client; clearing COMClient makes the
        /// next CheckConnection accept a new client.
        /// </summary>
        public void Stop()
        {
            if (_timer != null)
                _timer.Stop();
            if (server != null)
                server.Stop();
            if (COMClient != null)
                COMClient.Close();
            COMClient = null;
        }
        private static void ReadShtrihMPort()
        {
            // Skips this tick if another tick has held the lock for 3 s, as happens while
            // CheckConnection waits for a client.
            if (!Monitor.TryEnter(SerialPortSynchro, 3000))
            {
                // Опрашиваем порт только если нет других обращений к ПОРТу
                return;
            }
            try
            {
                // Reads only when a client is connected; otherwise the tick ends after the
                // connection attempt.
                if(CheckConnection())
                  ReadCommandCycle();
            }
            catch (Exception exc)
            {
                GB.ShtrihMLogger("<ReadShtrihMPort> error=" + exc.Message);
            }
            finally
            {
                Monitor.Exit(SerialPortSynchro);
            }
        }
        /// <summary>
        /// Only calls ReadCommand: answers are written inside ReadCommand itself, so there is no
        /// background result to deliver first.
        /// </summary>
        public static void ReadCommandCycle()
        {
            ReadCommand();
        }
        /// <summary>
        /// Handles at most one control byte or one frame per call, because DataAvailable is checked
        /// once instead of in a loop; further bytes wait for the next tick. The frame layout is
        /// STX, length N, N payload bytes starting with the command code, then the LRC byte. The
        /// reads after STX block until those bytes arrive.
        /// </summary>
        public static void ReadCommand()
        {
            byte[] mCmdMessage = new byte[3];
            byte[] pData = null;
            int packetLen = 0;
            int cmdID = 0;
            int lrc = 0;
            byte rcvByte = 0;
            Array.Clear(mCmdMessage, 0, mCmdMessage.Length);

            try
            {
                if (stream.DataAvailable)
                { 
                    rcvByte = (Byte)stream.ReadByte();

                    switch (rcvByte) 
                    {
                        case SH_ENQ: // Проверка связи с Pos.
                            {
                                GB.ShtrihMLogger("POS> ENQ <5>. CS=" + CurrentState.ToString());
                                // ENQ in Start or Idle gets NAK and puts the link in Idle.
                                if ((CurrentState == ShtrihMState.Idle) || (CurrentState == ShtrihMState.Start))
                                {
                                    CurrentState = ShtrihMState.Idle;
                                    ReturnNAK(); // Если Касса не инициализирована, или "занята" - просто отвечаем “NAK”
                                }
                                else
                                {
                                    // With an answer pending, ACK is followed by the same answer
                                    // again.
                                    if (CurrentState == ShtrihMState.SendAnswer)
                                    {
                                        ReturnACK();
                                        GB.ShtrihMLogger("IKKM> DATA=<" + ShtrihMCommand.ToHexString(LastResponce) + ">");
                                        stream.Write(LastResponce, 0, LastResponce.Length);
                                    }
                                }
                                break;
                            }
                        case SH_ACK: // Подтверждение для Pos-ящика, первой удачной отправки.
                            {
                                GB.ShtrihMLogger("POS> ACK <6>. CS=" + CurrentState.ToString());
                                // The POS confirmed the answer, so the link returns to Idle.
                                if (CurrentState == ShtrihMState.SendAnswer)
                                {
                                    CurrentState = ShtrihMState.Idle;
                                }
                                break;
                            }
                        case SH_NAK: // Ошибка при отправки
                            {
                                // Only logged; a resend happens only when the POS follows with
                                // ENQ.
                                GB.ShtrihMLogger("POS> NAK <15>. CS=" + CurrentState.ToString());
                                break;
                            }
                        case SH_DEV_STX: // Команда Out.
                            {
                                // The length byte N sizes the payload; ReadByte returns -1 once
                                // the client has closed, which makes the array allocation throw
                                // and sends the call to the generic handler.
                                packetLen = stream.ReadByte();
                                pData = new byte[packetLen];
                                ShtrihMCommand.ReadFully(pData, stream.Read);
                                cmdID = pData[0];
                                lrc = stream.ReadByte();
 
                                GB.ShtrihMLogger("POS> CMD=" + cmdID.ToString() + " DATA=<" + ShtrihMCommand.ToHexString(pData) + ">");
                                // A checksum mismatch gets NAK and leaves the state unchanged.
                                if (lrc != ShtrihMCommand.FrameLRC(pData))
                                {
                                    ReturnNAK(); // Неверная контрольная сумма: Pos повторит команду
                                    break;
                                }

                                // Frames are accepted only in Idle or SendAnswer; in Start the
                                // frame is dropped without any reply, whereas the serial listener
                                // answers NAK.
                                if ((CurrentState == ShtrihMState.Idle) || (CurrentState == ShtrihMState.SendAnswer))
                                {
                                    LastRcvCommand = pData;
                                    ReturnACK();
                                    CurrentState = ShtrihMState.Process;
                                    // Runs the command on this thread, so the lock stays held and
                                    // no other byte is read until it returns.
                                    LastResponce = ProcessCommand(pData, lrc);
                                    // The answer follows the ACK straight away, without waiting
                                    // for ENQ.
                                    stream.Write(LastResponce, 0, LastResponce.Length); // Стандартный ответ Kkm
                                    GB.ShtrihMLogger("IKKM> ANSW=<" + ShtrihMCommand.ToHexString(LastResponce) + ">");
                                    // SendAnswer keeps LastResponce available for an ENQ-triggered
                                    // resend until the POS sends ACK or a new frame.
                                    CurrentState = ShtrihMState.SendAnswer;
                                }
                                break;
                            }
                        default:
                            {
                                GB.ShtrihMLogger("POS> Unknown=" + rcvByte.ToString());
                                ReturnNAK();
                                break;
                            }
                    }
                }
            }
            catch (TimeoutException tex)
            {
                GB.ShtrihMLogger("ReadCommand error TimeoutException=! " + tex.Message);
                ReturnNAK();
            }
            catch (Exception ex)
            {
                // Failures in frame reading, in ProcessCommand or in the write fall back from
                // Process to Idle, so the next frame is not dropped. If the stream itself is
                // broken, the NAK write throws again and the exception reaches ReadShtrihMPort's
                // handler.
                GB.ShtrihMLogger("ReadCommand error! " + ex.Message);
                if (CurrentState == ShtrihMState.Process)
                    CurrentState = ShtrihMState.Idle;
                ReturnNAK();
            }
        }
        /// <summary>
        /// Maps the first payload byte to the matching ShtrihMCommand builder and returns the reply
        /// bytes that are written back to the client. Unlike the serial version, the not-serviced
        /// fallback is not logged.
        /// </summary>
        public static byte[] ProcessCommand(byte[] aCommandData, int aLRC)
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
                case SH_OpenCheck: // OpenCheck (8DH) . Открыть чек
                    rcvData = ShtrihMCommand.OpenCheck_8DH(aCommandData);
                    break;
                case SH_Sale: //Sale (80H)  . Продажа.
                    rcvData = ShtrihMCommand.Sale_80H(aCommandData);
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
                case SH_CancelCheck: // 88 Аннулирование чека.
                    {
                        rcvData = ShtrihMCommand.CancelCheck_88H(aCommandData);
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
                    rcvData = ShtrihMCommand.ReturnERROR(aCommandData, ShtrihMCommand.SH_ERROR_NOT_SERVICED);
                    break;
            }

            return rcvData;
        }
        /// <summary>
        /// Writes a single ACK byte straight to the stream; with NoDelay set, it is sent without
        /// waiting for more data.
        /// </summary>
        private static void ReturnACK()
        {
            GB.ShtrihMLogger("IKKM> ACK <6>. CS=" + CurrentState.ToString());
            stream.WriteByte(SH_ACK);
        }
        /// <summary>
        /// Writes a single NAK byte the same way.
        /// </summary>
        private static void ReturnNAK()
        {
            GB.ShtrihMLogger("IKKM> NAK <15>. CS=" + CurrentState.ToString());
            stream.WriteByte(SH_NAK);
        }
        /// <summary>
        /// Looks the client up in the machine-wide table of active TCP connections by matching both
        /// the local and the remote endpoint, and reports true only for an Established entry. If no
        /// entry matches, for example after the connection has fully closed, it returns false.
        /// </summary>
        public static Boolean isClientConnected(TcpClient ClientSocket)
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnections = properties.GetActiveTcpConnections();

            foreach (TcpConnectionInformation information in tcpConnections)
            {
                TcpState stateOfConnection = information.State;
                if (information.LocalEndPoint.Equals(ClientSocket.Client.LocalEndPoint) &&
                    information.RemoteEndPoint.Equals(ClientSocket.Client.RemoteEndPoint))
                    return stateOfConnection == TcpState.Established;
            }

            return false;
        }
    }
}
