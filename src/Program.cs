/*
 * Starts the Windows Forms application: it enables visual styles, makes new controls default to
 * GDI text rendering, then runs main_form with the command-line arguments until that form closes.
 */
using System;
using System.Windows.Forms;

namespace spv40_renrelor
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new main_form(args));
        }
    }
}
