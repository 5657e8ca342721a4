/*
 * Base for the three kinds of asynchronous MI records, holding the token, the async class such as
 * "stopped" and the results parsed after it. The parser fills it through the setters, and toString
 * rebuilds the record line, choosing the prefix character from the runtime subclass.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    public abstract class MIAsyncRecord : MIOOBRecord
    {
        private static MIResult[] null_results = new MIResult[0];
        private string asyn_class = "";
        private MIResult[] results;
        private bool is_stopped;

        private int token;

        protected MIAsyncRecord()
        {
        }


        public int GetToken()
        {
            return token;
        }

        public void SetToken(int id)
        {
            token = id;
        }

        public string GetAsyncClass()
        {
            return asyn_class;
        }
        
        public void SetAsyncClass(string cls)
        {
            asyn_class = cls;
            // is_stopped is only ever set and never cleared, so it stays true once any class
            // starting with "stopped" has been assigned.
            if (cls.StartsWith("stopped"))
            {
                is_stopped = true;
            }
        }

        public bool IsStopped()
        {
            return is_stopped;
        }

        public MIResult[] GetMIResults()
        {
            // Returns the shared empty array instead of null, so callers can loop without
            // checking.
            if (results == null)
                return null_results;
            return results;
        }

        public void SetMIResults(MIResult[] res)
        {
            results = res;
        }

        public string toString()
        {
            string str = "";
            // A zero token is treated as absent and is not printed.
            if (token != 0)
            {
                str += token.ToString();
            }
            if (GetType().Name == "MIExecAsyncOutput")
            {
                str += '*';
            }
            else if (GetType().Name == "MIStatusAsyncOutput")
            {
                str += '+';
            }
            else if (GetType().Name == "MINotifyAsyncOutput")
            {
                str += '=';
            }

            str += asyn_class;

            if (results != null)
            {
                for (int i = 0; i < results.Length; i++)
                {
                    str += ',';
                    str += results[i].toString();
                }
            }
            str += '\n';
            return str;
        }
    }
}
