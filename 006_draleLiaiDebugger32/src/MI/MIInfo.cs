/*
 * Wraps one parsed GDB/MI output and answers questions about its result record: which result class
 * it carries, and the msg text of an error. Every class check goes through IsResultClass, which
 * returns false when there is no output or no result record. So a reply without a record never
 * counts as done, running, connected, error or exit.
 */
using System;

namespace draleLia.iDebugger32.MI
{
	public class MIInfo
	{
        /// <summary>
        /// Lets subclasses such as MIStackListVariablesInfo assign miOutput themselves before
        /// parsing.
        /// </summary>
        protected MIInfo ()
        {
        }
        public MIInfo(MIOutput record)
        {
            this.miOutput = record;
        }

        public MIOutput GetMIOutput()
        {
            return miOutput;
        }

        public virtual bool IsDone()
        {
            return IsResultClass(MIResultRecord.ResultClass.RC_Done);
        }
        public bool IsRunning()
        {
            return IsResultClass(MIResultRecord.ResultClass.RC_Running);
        }
        public bool IsConnected()
        {
            return IsResultClass(MIResultRecord.ResultClass.RC_Connected);
        }
        public bool IsError()
        {
            return IsResultClass(MIResultRecord.ResultClass.RC_Error);
        }
        public bool IsExit()
        {
            return IsResultClass(MIResultRecord.ResultClass.RC_Exit);
        }

        /// <summary>
        /// Returns an empty string instead of failing when no output is held.
        /// </summary>
        public virtual string toString()
        {
            if (miOutput != null)
                return miOutput.toString();
            return "";
        }

        private bool IsResultClass(MIResultRecord.ResultClass rc)
        {
            if (miOutput != null)
            {
                MIResultRecord r = miOutput.GetMIResultRecord();
                if (r != null)
                {
                    return r.GetResultClassID() == rc;
                }
            }
            return false;
        }

        public string GetErrorMsg()
        {
            // Returns, as its C string, the first result whose name starts with msg and whose
            // value's runtime type is named exactly MIConst. Any other shape, or no match, yields
            // an empty string.
            if (miOutput != null)
            {
                MIResultRecord r = miOutput.GetMIResultRecord();
                if (r != null)
                {
                    MIResult[] results = r.GetMIResults();
                    for (int i = 0; i < results.Length; i++)
                    {
                        string var = results[i].GetVariable();
                        if (var.StartsWith("msg"))
                        {
                            MIValue val = results[i].GetMIValue();
                            if (val.GetType().Name == "MIConst")
                            {
                                string str = ((MIConst)val).GetCString();
                                return str;
                            }
                        }
                    }
                }
            }
            return "";
        }
        protected MIOutput miOutput = null;
    }
}
