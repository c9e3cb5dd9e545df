/*
 * Wraps one shared StreamWriter behind static calls; Init must run before WriteLine, Flush or
 * Close, since those use the writer it creates.
 */
using System.IO;

namespace AceCheck
{
    public static class AceCheckLogger
    {
        static StreamWriter logger;

        public static void Init(string path, bool append)
        {
            logger = new StreamWriter(path, append);
        }

        public static void WriteLine(object o)
        {
            logger.WriteLine(o);
        }

        public static void Flush()
        {
            logger.Flush();
        }

        public static void Close()
        {
            logger.Close();
        }
    }
}
