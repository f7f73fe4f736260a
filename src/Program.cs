using System;
using System.Windows.Forms;

namespace FEZPanel
{
    static class Program
    {
        /// <summary>
        /// Started as "FEZPanel.exe update &lt;pid&gt;" by Updater.Update, it first finishes that
        /// update.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "update")
                Updater.Finish(int.Parse(args[1]));

            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
