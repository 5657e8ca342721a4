/*
 * Turns expression text into Expression objects bound to the engine, leaving all parsing and
 * resolution to Expression.EvaluateSync.
 */
using Microsoft.VisualStudio;
using vsDebugger = Microsoft.VisualStudio.Debugger.Interop;

namespace draleLia.iDebugEngine
{
    public class ExpressionContext: vsDebugger.IDebugExpressionContext2
    {
        readonly Engine iEngine;

        public ExpressionContext(Engine iEngine)
        {
            this.iEngine = iEngine;
        }

        #region IDebugExpressionContext2 Members

        public int GetName(out string pbstrName)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugExpressionContext2.GetName@draleLia.iDebugEngine.ExpressionContext");
            pbstrName = null;
            return VSConstants.E_NOTIMPL;
        }

        public int ParseText(string pszCode, vsDebugger.enum_PARSEFLAGS dwFlags, uint nRadix, out vsDebugger.IDebugExpression2 ppExpr, out string pbstrError, out uint pichError)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugExpressionContext2.ParseText@draleLia.iDebugEngine.ExpressionContext");
            // Always succeeds: no syntax is checked here, the error string is empty and the error
            // position is 0, so bad input only shows up when the expression is evaluated.
            ppExpr = new Expression(pszCode, dwFlags, nRadix, iEngine);
            pbstrError = "";
            pichError = 0;
            return VSConstants.S_OK;
        }
        #endregion
    }
}
