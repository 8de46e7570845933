/*
 * Runs a new mainFrm as the main window of a Windows Forms application.
 */
using System;
using System.Windows.Forms;

namespace DataBaseUpdate
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new mainFrm());
        }
    }
}
