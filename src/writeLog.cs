/*
 * Writes text files in the log folder beside the executable: WriteLog appends time-stamped
 * messages to one file per day, and WriteTmpFile replaces tmpfile.txt with a single gb2312
 * message. Both skip empty messages and swallow every error, so writing never disturbs the caller.
 */
using System;
using System.IO;
using System.Windows.Forms;

class writeLog
{
    public static void WriteLog(string sMsg)
    {
        if (sMsg != "")
        {
            // The name is year, month and day as eight digits, so each calendar day starts a new
            // file.
            string logFile = DateTime.Now.ToString("yyyyMMdd") + ".txt";

            try
            {
                // The log folder is not created here; if it is missing, creating the file throws
                // and the catch drops the message.
                FileInfo fi = new FileInfo(Application.StartupPath + "\\log\\" + logFile);

                if (!fi.Exists)
                {
                    using (StreamWriter sw = fi.CreateText())
                    {
                        // Each entry is the current time, the message, then a blank line, from the
                        // embedded newlines plus WriteLine's own.
                        sw.WriteLine(DateTime.Now + "\n"+ sMsg + "\n");
                        sw.Close();
                    }
                }
                else
                {
                    using (StreamWriter sw = fi.AppendText())
                    {
                        sw.WriteLine(DateTime.Now + "\n" + sMsg + "\n");
                        sw.Close();  
                    }
                }
            }
            catch
            {
                //ignore error
            }
        }//if (sMsg != "")
    }//public static void WriteLog(string sMsg)

    public static void WriteTmpFile(string sMsg)
    {
        if (sMsg != "")
        {
            string logFile = "tmpfile.txt";

            try
            {
                FileInfo fi = new FileInfo(Application.StartupPath + "\\log\\" + logFile);

                if (!fi.Exists)
                {
                    using (StreamWriter sw = new StreamWriter(Application.StartupPath + "\\log\\" + logFile,
                        true, System.Text.Encoding.GetEncoding("gb2312")))
                    {
                        sw.WriteLine(sMsg);
                        sw.Close();
                    }
                }//if (!fi.Exists)
                else
                {
                    // Deleting first makes the appending writer start an empty file, so
                    // tmpfile.txt holds only the latest message.
                    fi.Delete();
                    using (StreamWriter sw = new StreamWriter(Application.StartupPath + "\\log\\" + logFile,
                        true, System.Text.Encoding.GetEncoding("gb2312")))
                    {
                        sw.WriteLine(sMsg);
                        sw.Close();
                    }
                }
            }
            catch
            {
             //ignore error   
            }
        }//if (sMsg != "")
    }//public static void WriteTmpFile(string sMsg)

}//class writeLog
