/*
 * Static helpers shared by the program: a confirm-then-exit routine and a silent exit that share
 * one exit flag, plus two string re-encoders between UTF-8 and gb2312 that return null on any
 * failure.
 */
using System;
using System.Windows.Forms;
using System.Text;


namespace DataBaseUpdate.AppCode
{
    class common
    {
        /// <summary>
        /// 0 means no exit is under way; both exit routines set it to 1 just before
        /// Environment.Exit, so a later exitProgram call returns 0 without asking again.
        /// </summary>
        public static int exit = 0;

        /// <summary>
        /// Returns 1 only when the user answers No to the confirmation; otherwise the process is
        /// ending and the result is 0.
        /// </summary>
        public static int exitProgram()
        {
            if (exit == 0)
            {
                if (MessageBox.Show("是否确认退出？", "系统信息", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    exit = 1;
                    Environment.Exit(0);
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            else
                return 0;
        }//exit

        public static void exitNoMsg()
        {
            exit = 1;
            Environment.Exit(0);
        }


        //UTF-8转gb2312
        public static string UTF8ToGB2312(string str)
        {
            try
            {
                Encoding utf8 = Encoding.UTF8;
                // Obtaining gb2312 can throw where that code page is unavailable, as can GetBytes
                // on a null str; either way the catch returns null.
                Encoding gb2312 = Encoding.GetEncoding("gb2312");

                byte[] temp = utf8.GetBytes(str);
                // Characters gb2312 cannot represent are replaced by the encoding's fallback
                // during Convert instead of causing an error.
                byte[] temp1 = Encoding.Convert(utf8, gb2312, temp);
                return gb2312.GetString(temp1);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        //gb2312转UTF-8
        public static string GB2312ToUTF8(string str)
        {
            try
            {
                Encoding utf8 = Encoding.UTF8;
                Encoding gb2312 = Encoding.GetEncoding("gb2312");

                byte[] temp = gb2312.GetBytes(str);
                byte[] temp1 = Encoding.Convert(gb2312, utf8, temp);
                return utf8.GetString(temp1);
            }
            catch (Exception ex)
            {
                return null;
            }
        }


    }//class common
}
