/*
 * Starts the Windows Forms app: enables visual styles, has controls draw text with GDI by default,
 * then runs MainForm's message loop until it closes.
 */
using System;
using System.Windows.Forms;

namespace COM2IKKM
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
