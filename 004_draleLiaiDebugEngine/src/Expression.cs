/*
 * Holds one expression text from the debugger and evaluates it synchronously against the engine's
 * DebugProcess. When PARSE_FUNCTION_AS_ADDRESS is set, EvaluateSync first resolves the text as a
 * function name to its start address. With PARSE_EXPRESSION it then tries a literal decimal or
 * 0x-prefixed hex address, and then a symbol lookup. Addresses become MemoryDebugProperty results
 * and symbols become SymbolDebugProperty results. Anything unresolved ends as S_FALSE, with the
 * engine's message logged.
 */
using System;
using System.Linq;
using Microsoft.VisualStudio;
using vsDebugger = Microsoft.VisualStudio.Debugger.Interop;
using iEngine = WeldeLia;

namespace draleLia.iDebugEngine
{
    public class Expression:vsDebugger.IDebugExpression2
    {
        readonly Engine iEngine;
        /// <summary>
        /// Not readonly, because EvaluateSync may append '$' to it for the symbol lookup.
        /// </summary>
        string pszCode;
        readonly vsDebugger.enum_PARSEFLAGS dwExprFlags;
        readonly uint nRadix;
		char[] HexChar = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F', 'a', 'b', 'c', 'd', 'e', 'f' };
		char[] DecChar = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

        public Expression(string pszCode, vsDebugger.enum_PARSEFLAGS dwFlags, uint nRadix, Engine iEngine)
        {
            this.iEngine = iEngine;
            this.pszCode = pszCode;
            this.dwExprFlags = dwFlags;
            this.nRadix = nRadix;
        }

        /// <summary>
        /// Accepts "0x"/"0X" followed only by hex digits, or decimal digits only: "0x1F" gives 31,
        /// "42" gives 42, "0xFFFFFFFF" gives -1, and "0x" or "-5" return false. An empty string
        /// throws on Expr[0], and a decimal beyond int range throws from Convert.ToInt32;
        /// EvaluateSync's handler turns both into S_FALSE.
        /// </summary>
        bool IsMemoryAddress(string Expr, out int Address)
        {
			Address = 0;
            if (Expr[0] == '0' && Expr.Length > 2 && ( Expr[1] == 'x' || Expr[1] == 'X'))
            {
				//'0x'
				for (int i = 2; i < Expr.Length; i++)
				{
					if (HexChar.Contains(Expr[i]) == false)
						return false;
				}
				Address = Convert.ToInt32(Expr, 16);
            }
            else
            {
				foreach (char c in Expr)
				{
					if (DecChar.Contains(c) == false)
						return false;
				}
				Address = Convert.ToInt32(Expr, 10);
            }
			return true;
        }
        #region IDebugExpression2 Members

        public int Abort()
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugExpression2.Abort@draleLia.iDebugEngine.Expression");
            return VSConstants.E_NOTIMPL;
        }

        public int EvaluateAsync(vsDebugger.enum_EVALFLAGS dwFlags, vsDebugger.IDebugEventCallback2 pExprCallback)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugExpression2.EvaluateAsync@draleLia.iDebugEngine.Expression");
            return VSConstants.E_NOTIMPL;
        }

        public int EvaluateSync(vsDebugger.enum_EVALFLAGS dwFlags, uint dwTimeout, vsDebugger.IDebugEventCallback2 pExprCallback, out vsDebugger.IDebugProperty2 ppResult)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugExpression2.EvaluateSync@draleLia.iDebugEngine.Expression");
            ppResult = null;
            try
            {
                // If the function lookup fails, evaluation continues along the expression path
                // when PARSE_EXPRESSION is also set.
                if ((dwExprFlags & vsDebugger.enum_PARSEFLAGS.PARSE_FUNCTION_AS_ADDRESS) != 0)
                {
                    iEngine.LineInfo iLineInfo;
                    int ret = iEngine.DebugProcess.GetLineInfo(pszCode, out iLineInfo);
                    if (Utils.Succeed(ret))
                    {
                        ppResult = new MemoryDebugProperty(iLineInfo.StartAddress, pszCode, iEngine);
                        return VSConstants.S_OK;
                    }
                }

                if ((dwExprFlags & vsDebugger.enum_PARSEFLAGS.PARSE_EXPRESSION) != 0)
                {
					int Address = 0;
					// Whitespace is trimmed only for the address test; the symbol lookup below
					// uses the untrimmed text.
					if (IsMemoryAddress(pszCode.Trim(), out Address))
					{
						Utils.Instance.Logger.LogDebugTrace(String.Format("Evaluate as memory : {0}", Address));
						ppResult = new MemoryDebugProperty(Address, pszCode, iEngine);
						return VSConstants.S_OK;
					}
 					bool foundDollarChar = false;
                    object debuggerType;
                    // With DebuggerType 32 and no '$' already in the text, a '$' is appended
                    // before the symbol lookup, and foundDollarChar records this so the suffix can
                    // be removed again.
                    if (Utils.Succeed(Utils.Instance.Metadata.GetMetadata("DebuggerType", out debuggerType)) &&
                        (int)debuggerType == 32 &&
                        !pszCode.Contains('$'))
                    {
                        foundDollarChar = true;
                        pszCode += '$';
                    }
    
					iEngine.SymbolInfo iSymbolInfo;
					int nRet = iEngine.DebugProcess.GetSymbolInfo(pszCode, out iSymbolInfo);
					if (Utils.Succeed(nRet))
					{
						Utils.Instance.Logger.LogDebugTrace(String.Format("Evaluate as symbol : {0}", iSymbolInfo.FullName));
                        if (foundDollarChar)
                        {
                            // The '$' is stripped only on success. After a failed lookup the field
                            // keeps the suffix, so a later EvaluateSync on this instance sees a
                            // '$' and does not append another.
                            pszCode = pszCode.Substring(0, pszCode.Length - 1);
                        }
                        ppResult = new SymbolDebugProperty(pszCode, iSymbolInfo, iEngine);
						return VSConstants.S_OK;
					}
					else
					{
						string szMessage = "";
						// The engine's message for the failure code is logged only when it is
						// non-empty; the call still falls through to S_FALSE.
						iEngine.DebugProcess.GetMessageInfo(nRet, out szMessage);
						if (szMessage != "")
						{
							Utils.Instance.Logger.LogError(szMessage, false);
						}
					}
                }
            }catch(Exception e)
            {
                Utils.Instance.Logger.LogException(e);
            }

            return VSConstants.S_FALSE;
        }
        #endregion
    }
}
