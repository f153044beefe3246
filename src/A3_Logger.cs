using System;
using System.IO;
using System.Threading;
using System.Collections;

using System.Timers;

namespace COM2IKKM
{
    /// <summary>
    /// Carries its owning logger, because OnTimedEvent is static and reaches the instance through
    /// Tag.
    /// </summary>
    public class LogTimer : System.Timers.Timer
    {
        public A3_Logger Tag { get; set; }
        public LogTimer(double Interval):base(Interval)
        {

        }
    }
    
    public class A3_Logger
    {
        /// <summary>
        /// Static, so all loggers share one lock and a flush in one logger blocks Write in another.
        /// </summary>
        static private object _Synchro = new object();
        /// <summary>
        /// 0x00300000 bytes is 3 MiB; the size is checked only in Start, not while running.
        /// </summary>
        private int FileSizeLimit = 0x00300000;       // максимальный размер текущего файла
        private ArrayList _In = new ArrayList();
        private StreamWriter _logFile;
        private string filePath="";
        private int counter = 0;

        private LogTimer _timer;      // таймер для сброса из очереди на диск
        private ArrayList _Out;
        
        public A3_Logger(string aFileName)
        {
            filePath = aFileName;
            // Starts disabled; Start sets Tag before enabling it, otherwise OnTimedEvent would get
            // a null logger.
            _timer = new LogTimer(2000);                             // таймер с периодом раза в 2 секунд
           _timer.Elapsed += new ElapsedEventHandler(OnTimedEvent);        // привязка к обработчику
            _timer.Interval = 2000;
        }

        // обработка первого варианта задания делегата
        private static void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            LogTimer tt = (LogTimer)source;
            A3_Logger LG = tt.Tag; 
            LG.OnFireEvent();
        }

        private void Flush(StreamWriter aStreamWriter)
        {
            if (aStreamWriter.BaseStream != null)
            {
                foreach (String si in _Out)
                {
                    aStreamWriter.WriteLine(si);
                }
                aStreamWriter.Flush();
            }
        }

        // обработчик события от таймера для дампа в файл очереди сообщений
        public void OnFireEvent()
        {
            // не реагируем, если в данный момент идет обработка очереди сообщений на вывод
            if (Monitor.TryEnter(_Synchro, 2000))
            {
                try
                {
                    WriteOnDisk();

                }
                finally
                {
                    Monitor.Exit(_Synchro);
                }


            }
        }

        private void WriteOnDisk()
        {
            // Swaps the buffers under the lock so Write can keep filling a fresh list while the
            // old one is flushed.
            _Out = _In; _In = new ArrayList();

                Flush(_logFile);

        }

        // здесь главное - открыть файл
        public void Start()
        {
            // нажатие кнопки Старт - "Пуск"
            // создаем файл размера 0 для того, чтобы разогнать счетчик размера файла
            if (!File.Exists(filePath))
            {
                FileStream ff1 = File.Create(filePath);
                ff1.Close();
            }
            else
            {
                // Если файл уже существует проверить его размер при старте
                OpenFileWithCheckSize(filePath);
            }

            // Opens in append mode; the rotation check has already run for an existing file.
            _logFile = new StreamWriter(filePath, true);
            _timer.Tag = this;
            _timer.Enabled = true;
        }

        // останов всяческой деятельности
        public void Stop()
        {
            _timer.Enabled = false;


            // Ждем остановки процесса дампинга очереди сообщений на диск
            if (Monitor.TryEnter(_Synchro, 5000))
            {
                try
                {
                    WriteOnDisk();
                    _logFile.Close();
                }
                finally
                {
                    Monitor.Exit(_Synchro);
                }
            }
        }

        public void OpenFileWithCheckSize(string aPath)
        {
            FileInfo fi = new FileInfo(aPath);
            string dName = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(aPath))+@"\";
            string fName = System.IO.Path.GetFileName(aPath);
            // Archive name gets a minute-resolution prefix, so a second rotation in the same
            // minute deletes the earlier archive.
            string dt = DateTime.Now.ToString("yyyy-MM-dd-HHmm_");
            string newFile = dName + dt + fName;
            if (fi.Length >= FileSizeLimit)
            {
                if (File.Exists(newFile))
                    File.Delete(newFile);
                File.Move(aPath, newFile);
                // Создать новый файл
                File.Delete(aPath);
                FileStream fs = File.Create(aPath);
                fs.Close();
            }
        }

        public void Write(string aMessage)
        {
            // If the lock is not taken within 1 s, the message is silently discarded.
            if (Monitor.TryEnter(_Synchro, 1000))
            {
                try
                {
                    counter++;
                    string ss = String.Format("{0:000000}", counter);
                    _In.Add(ss + ">" + System.DateTime.Now.ToString() + "> " + aMessage);
                }
                finally
                {
                    Monitor.Exit(_Synchro);
                }
            }
        }



    }
}
