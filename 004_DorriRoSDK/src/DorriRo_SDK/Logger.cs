/*
 * Writes timestamped messages to System.Diagnostics Trace listeners, filtered by a numeric
 * verbosity threshold, through a shared instance created on first use.
 */
using System;
using System.Diagnostics;

namespace DorriRo_SDK
{
    public class Logger
    {
        static public Logger inst;
        static public Logger Instance {
            get {
                if(inst == null) inst = new Logger();
                return inst;
            }
        }

        public int Level = 0;       // 0-default log level, 1 - in details, 2 - debug only.

        public void Log(string message)
        {
            Trace.WriteLine(DateTime.Now.ToString("hh:mm:ss.ff") + ": " + message);
        }

        public void Debug(string message)
        {
            Log(2, message);
        }

        public void Log(int level, string message)
        {
            // A message is written only when its level is at most Level; with the default Level of
            // 0, Debug messages at level 2 stay silent.
            if(level <= this.Level) Log(message);
        }
    }
}
