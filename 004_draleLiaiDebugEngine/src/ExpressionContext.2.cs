/*
 * Creates Expression objects for text the debugger wants evaluated, always against the same
 * engine.
 */
#define DEBUGGER
using WeldeLia;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Windows.Forms;

namespace draleLia.iDebugEngine
{
    public class ExpressionContext : IDebugExpressionContext2
    {
        private readonly Engine iEngine;

        public ExpressionContext(Engine iEngine)
        {
            this.iEngine = iEngine;
        }

        #region IDebugExpressionContext2 Members

        public int GetName(out string pbstrName)
        {
            // Name lookup is not supported; callers get E_NOTIMPL and a null name.
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugExpressionContext2.GetName@draleLia.iDebugEngine.ExpressionContext");

            pbstrName = null;

            return Win32.E_NOTIMPL;
        }

        public int ParseText(
            string pszCode,
            enum_PARSEFLAGS dwFlags,
            uint nRadix,
            out IDebugExpression2 ppExpr,
            out string pbstrError,
            out uint pichError)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugExpressionContext2.ParseText@draleLia.iDebugEngine.ExpressionContext");

            // Parsing never fails here: any text is accepted and is checked only when the
            // Expression is evaluated, so the error string stays empty and the error position
            // stays 0.
            ppExpr = new Expression(pszCode, dwFlags, nRadix, iEngine);
            pbstrError = "";
            pichError = 0;
            return Win32.S_OK;
        }

        #endregion
    }
}
