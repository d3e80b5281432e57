/*
 * Entry point that starts the setup dialog as the main form; the install begins when the form is
 * shown, and the process ends when it closes.
 */
using System;
using System.Windows.Forms;

namespace CaltetiaSecSetupDialog
{
    internal static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new CaltetiaSecSetupDialog());
        }
    }
}
