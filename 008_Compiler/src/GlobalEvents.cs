/*
 * Static hub: NotifyApplyChanges raises ApplyChanges for every current subscriber, and IsSave is
 * one flag shared process-wide.
 */
using System;

namespace Compiler
{
    public static class GlobalEvents
    {
        public static event Action ApplyChanges;

        public static void NotifyApplyChanges()
        {
            if (ApplyChanges != null)
            {
                ApplyChanges();
            }
        }

        public static bool IsSave = false;
    }
}
