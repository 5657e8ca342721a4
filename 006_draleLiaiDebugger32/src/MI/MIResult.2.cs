/*
 * One name=value pair from GDB/MI output, where the value may be null or may itself be a tuple or
 * a list.
 */
namespace draleLia.iDebugger32.MI
{
    public class MIResult
    {
        private string variable = "";
        private MIValue value = null;

        public string GetVariable()
        {
            return variable;
        }

        public void SetVariable(string var)
        {
            variable = var;
        }

        public MIValue GetMIValue()
        {
            return value;
        }

        public void SetMIValue(MIValue val)
        {
            value = val;
        }

        public void Reindex()
        {
            if (value != null)
            {
                value.Reindex();
            }
        }

        /// <summary>
        /// Prints just the name when the value is null or prints as empty. Text starting with { or
        /// [ is appended as is and anything else is quoted, e.g. name line with value text 12 gives
        /// line="12".
        /// </summary>
        public string toString()
        {
            string str = "";

            str += variable;
            if (value != null && value.toString().Length > 0)
            {
                string row = value.toString();
                str += "=";
                if (row[0] == '[' || row[0] == '{')
                {
                    str += row;
                }
                else
                    str = str + "\"" + value.toString() + "\"";
            }

            return str;
        }
    }
}
