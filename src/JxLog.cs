/*
 * Writes tagged status lines to standard output and drops debug messages entirely.
 */
using System;

namespace PdfOfficeConvert
{
    public class JxLog
    {
        public enum LogType
        {
            JX_FAIL,
            JX_WARING,
            JX_DEBUG,
            JX_LOG
        }

        public static void LogPrint(LogType type,String message) 
        {
            if (type == LogType.JX_DEBUG)
                return;

            // The prefixes are indexed by the enum's numeric value, so their order must match the
            // LogType declaration.
            String[] prefixes = { "[jx fail]", "[jx waring]", "[jx_debug]", "[jx_log]" };
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Console.WriteLine(prefixes[(int)type] + message);
        }

        public static void LogProgress(int num, int all)
        {
            JxLog.LogPrint(JxLog.LogType.JX_LOG,
                string.Format("Convert Page:{0}/{1}", num, all));
        }
    }

}
