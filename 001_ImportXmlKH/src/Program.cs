/*
 * Enables visual styles and runs the Windows Forms message loop with Form1 as the main window,
 * which does all import work.
 */
using System;
using System.Windows.Forms;

namespace ImportXmlKH
{
    static class Program 
    {
        /// <summary>
        /// Hlavní vstupní bod aplikace.
        /// </summary>
        [STAThread]
        static void Main()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new Form1());
        }
    }
}
