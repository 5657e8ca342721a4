/*
 * Base class for the console, target and log stream records, each of which keeps one line of
 * still-escaped C string text. GetString decodes the text through MIConst.GetString. toString
 * rebuilds the record's MI line, choosing the prefix from the runtime class.
 */
using System.Text;

namespace draleLia.iDebugger32.MI
{
    public abstract class MIStreamRecord : MIOOBRecord
    {
        private string cstring = "";

        protected MIStreamRecord()
        {
        }

        public string GetCString()
        {
            return cstring;
        }

        public void SetCString(string str)
        {
            cstring = str;
        }

        public string GetString()
        {
            return MIConst.GetString(GetCString());
        }

        /// <summary>
        /// Example: a console record whose text is x=1\n comes back as ~"x=1\n" followed by a real
        /// newline. The console-text parsers in this folder strip exactly that ~" prefix and the
        /// closing quote and newline.
        /// </summary>
        public string toString()
        {
            if (GetType().Name == "MIConsoleStreamOutput")
            {
                return ("~\"" + cstring + "\"\n");
            }
            else if (GetType().Name == "MITargetStreamOutput")
            {
                return ("@\"" + cstring + "\"\n");
            }
            else if (GetType().Name == "MILogStreamOutput")
            {
                return ("&\"" + cstring + "\"\n");
            }
            else
            {
                return ("\"" + cstring + "\"\n");
            }
        }
    }

    //========================================================
    public class MIConsoleStreamOutput : MIStreamRecord
    {
        public MIConsoleStreamOutput()
        {
        }
    }
    //========================================================
    public class MITargetStreamOutput : MIStreamRecord
    {
        public static string StartTag = "@";

        public MITargetStreamOutput()
        {
        }
    }
    //========================================================
    public class MILogStreamOutput : MIStreamRecord
    {
        public MILogStreamOutput()
        {
        }
    }
}
