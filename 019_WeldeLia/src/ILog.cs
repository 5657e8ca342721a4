/*
 * Logging sink interface with separate channels for plain, debug, exception and error messages.
 */
using System;


namespace WeldeLia
{
    public interface ILog
    {
        void LogMessage(string msg);

        void LogDebugMessage(string msg);

        void LogException(Exception e);

        void LogError(string msg, bool hide = false);

        void LogError2(string msg);
    }
}
