/*
 * Adds up elapsed wall-clock time and call counts per tag between Start and End, and formats the
 * totals in milliseconds.
 */
using System;
using System.Collections.Generic;
namespace draleLia.iDebugger32
{
	public class TimeManage
	{
        private class TimeInfo   //时间统计信息
        {
            internal TimeInfo(long curr)
            {
                last = curr;
                sum = 0;
            }

            internal void Start(long curr)
            {
                last = curr;
            }

            /// <summary>
            /// Adds the time since the last Start or End, so calling End twice also adds the gap
            /// between the two calls.
            /// </summary>
            internal void End(long curr)
            {
                sum += (curr - last);
                last = curr;
                ++count;
            }

            internal long last;
            internal long sum;
            internal long count;
        }

        public void Start(string tag)
        {

            // The first Start for a tag creates its entry with timing already running; later calls
            // only reset the start tick.
            if (!status.ContainsKey(tag))
            {
                status[tag] = new TimeInfo(DateTime.Now.Ticks);
            }
            else
            {
                status[tag].Start(DateTime.Now.Ticks);
            }
        }

        public void End(string tag)
        {
            if (!status.ContainsKey(tag))   //开始时应该有
                return;

            TimeInfo info = status[tag];
            info.End(DateTime.Now.Ticks);
            
        }

        public string GetResult()
        {
            string str = "";
            foreach (string key in status.Keys)
            {
                TimeInfo info = status[key];
                // DateTime ticks are 100 ns, so dividing by 10000 gives whole milliseconds. For
                // example, 25,000,000 ticks over 3 Ends print tag:2500(3).
                str += key + ":" + (Convert.ToString(info.sum / 10000)) + "(" + info.count + ")\n";
            }

            return str;
        }
        Dictionary<string,TimeInfo> status = new Dictionary<string,TimeInfo>();

	}
}
