using System;
using System.Windows.Forms;

namespace Tweet_SQL_Config
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // On the first run of this version, starts the trial.
            new TweetLicense().isFirstRun();
            Application.Run(new Form1());
        }
    }
}
