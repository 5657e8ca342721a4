/*
 * Base for MI stream records that keep the record's raw C-string text and write it back with the
 * prefix for its kind; the console subclass only marks that kind.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    public abstract class MIStreamRecord : MIOOBRecord
    {
        private String cstring = "";

        public String GetCString()
        {
            return cstring;
        }

        public void SetCString(String str)
        {
            cstring = str;
        }

        public String GetString()
        {
            return MIConst.GetString(GetCString());
        }

        public String toString()
        {
            // The prefix is chosen by runtime class name: ~ for console, @ for target, & for log,
            // and bare quotes for any other subclass. For example, console text abc gives ~"abc"
            // followed by a newline.
            if (this.GetType().Name == "MIConsoleStreamOutput")
            {
                return "~\"" + cstring + "\"\n";
            }
            else if (this.GetType().Name == "MITargetStreamOutput")
            {
                return "@\"" + cstring + "\"\n";
            }
            else if (this.GetType().Name == "MILogStreamOutput")
            {
                return "&\"" + cstring + "\"\n";
            }
            return "\"" + cstring + "\"\n";
        }
    }

    public class MIConsoleStreamOutput : MIStreamRecord
    {

    }
}
