/*
 * Wraps one parsed MIOutput and answers questions about its result record: which result class it
 * carries and what error message it holds. Subclasses use the protected constructor, assign
 * miOutput themselves and then parse it.
 */
using System;

namespace draleLia.iDebugger32.MI
{
	public class MIInfo
	{
		protected MIOutput miOutput;

		protected MIInfo()
		{
		}

		public MIInfo(MIOutput record)
		{
			miOutput = record;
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

        public virtual string toString()
        {
			if (miOutput != null)
				return miOutput.toString();
			return "";
        }

        /// <summary>
        /// Returns false when there is no output or no result record, so every Is* check is false
        /// for a reply that had only out-of-band lines.
        /// </summary>
        private bool IsResultClass(MIResultRecord.ResultClass rc)
        {
            if (miOutput != null)
            {
                MIResultRecord rr = miOutput.GetMIResultRecord();
                if (rr != null)
                {
                    return rr.GetResultClassID() == rc;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first result whose name starts with msg and whose value is a constant, e.g.
        /// ^error,msg="No symbol table" gives No symbol table; otherwise returns an empty string.
        /// </summary>
        public string GetErrorMsg()
        {
            if (miOutput != null)
            {
                MIResultRecord rr = miOutput.GetMIResultRecord();
                if (rr != null)
                {
                    MIResult[] results = rr.GetMIResults();
                    for (int i = 0; i < results.Length; i++)
                    {
                        string var = results[i].GetVariable();
                        if (var.StartsWith("msg"))
                        {
                            MIValue val = results[i].GetMIValue();
                            if (val.GetType().Name == "MIConst")
                            {
                                string cstr = ((MIConst)val).GetCString();
                                return cstr;
                            }
                        }
                    }
                }
            }

            return "";
        }
    }
}
