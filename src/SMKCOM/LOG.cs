using System;

namespace SMKCOM
{
    // Registro del batch: una línea por llamada en la consola, con fecha y hora, nivel, origen y mensaje.
    public class LOG
    {
        public void Info(string loc, string msg)
        {
            write("INFO", loc, msg);
        }

        public void Error(string loc, string msg)
        {
            write("ERROR", loc, msg);
        }

        public void InfoBatch(string loc, string msg)
        {
            write("INFO", loc, msg);
        }

        private void write(string level, string loc, string msg)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + loc + " - " + msg);
        }
    }
}
