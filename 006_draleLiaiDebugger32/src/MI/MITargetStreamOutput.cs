/*
 * Marks target stream records; StartTag holds the same @ prefix that toString writes.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    public class MITargetStreamOutput : MIStreamRecord
    {
        public static String StartTag = "@";
    }
}
