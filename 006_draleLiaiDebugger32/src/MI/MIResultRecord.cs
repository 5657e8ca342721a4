/*
 * Holds one parsed machine-interface result record: a numeric token, the result-class text with
 * its enum equivalent, and an array of MIResult entries. A static constructor builds the
 * text-to-enum table once, and SetResultClass looks the class text up in it. toString puts the
 * record back together as token, caret, class and comma-separated results. For example, token 5,
 * class done and two results give "5^done,r1,r2".
 */
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    public class MIResultRecord
    {
        /// <summary>
        /// Starts as a shared empty array, so Reindex and toString loop zero times until
        /// SetMIResults supplies entries.
        /// </summary>
        private MIResult[] results = null_results;
        private string result_class = "";
        /// <summary>
        /// -1 marks a record that has no token; toString then prints "-1^" before the class.
        /// </summary>
        private int token = -1;

        public const string K_Done = "done";
        public const string K_Running = "running";
        public const string K_Connected = "connected";
        public const string K_Error = "error";
        public const string K_Exit = "exit";

        public enum ResultClass
        {
            RC_None = 0,
            RC_Done = 1,
            RC_Running = 2,
            RC_Connected = 3,
            RC_Error = 4,
            RC_Exit = 5
        }

        private static MIResult[] null_results;
        private static Dictionary<string, ResultClass> rc_dict = null;

        static MIResultRecord()
        {
            null_results = new MIResult[0];
            rc_dict = new Dictionary<string, ResultClass>();
            rc_dict[K_Done] = ResultClass.RC_Done;
            rc_dict[K_Connected] = ResultClass.RC_Connected;
            rc_dict[K_Error] = ResultClass.RC_Error;
            rc_dict[K_Exit] = ResultClass.RC_Exit;
            rc_dict[K_Running] = ResultClass.RC_Running;
        }

        public int GetToken()
        {
            return token;
        }
        public void SetToken(int id)
        {
            token = id;
        }
        public string GetResultClass()
        {
            return result_class;
        }
        private ResultClass result_class_id = ResultClass.RC_None;
        public ResultClass GetResultClassID()
        {
            return result_class_id;
        }
        public void SetResultClass(string type)
        {
            result_class = type;
            // An unknown class string is still stored as text, but the enum keeps its previous
            // value, which is RC_None for a fresh record.
            if (rc_dict.ContainsKey(result_class))
                result_class_id = rc_dict[result_class];
        }
        public MIResult[] GetMIResults()
        {
            return results;
        }
        public void SetMIResults(MIResult[] res)
        {
            results = res;
        }
        public void Reindex()
        {
            // Delegates to every result in array order, so the array must hold no null entries.
            for (int i = 0; i < results.Length; i++)
            {
                results[i].Reindex();
            }
        }

        public string toString()
        {
            string str = "";
            str += token.ToString();
            str += "^";
            str += result_class;
            for (int i = 0; i < results.Length; i++)
            {
                str += ",";
                str += results[i].toString();
            }
            return str;
        }

    }

}
