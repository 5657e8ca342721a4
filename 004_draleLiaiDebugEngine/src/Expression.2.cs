/*
 * Evaluates one piece of text for the engine, choosing the path from the parse flags given at
 * creation. Text that names a function resolves to its start address, plain numbers become raw
 * memory addresses, and anything else is looked up as a symbol through iEngine.DebugProcess. The
 * result is wrapped as a MemoryDebugProperty or a SymbolDebugProperty. Every failure ends in
 * S_FALSE with ppResult left null.
 */
#define DEBUGGER
using System;
using WeldeLia;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Linq;

namespace draleLia.iDebugEngine
{
    public class Expression : IDebugExpression2
    {
        private readonly Engine iEngine;
        /// <summary>
        /// Not readonly, because EvaluateSync appends a '$' to it and strips it again for gdb
        /// symbol lookups.
        /// </summary>
        string pszCode;
        readonly enum_PARSEFLAGS dwExprFlags;
        readonly uint nRadix;
        /// <summary>
        /// Hex digits in both letter cases, checked after the 0x prefix.
        /// </summary>
        char[] HexChar = new char[]{'0', '1', '2', '3',
                                    '4', '5', '6', '7',
                                    '8', '9', 'A', 'B',
                                    'C', 'D', 'E', 'F',
                                    'a', 'b', 'c', 'd',
                                    'e', 'f'};

        char[] DecChar = new char[]{'0', '1', '2', '3',
                                    '4', '5', '6', '7',
                                    '8', '9'};
        public Expression(string pszCode, enum_PARSEFLAGS dwFlags, uint nRadix,Engine iEngine)
        {
            this.iEngine = iEngine;
            this.pszCode = pszCode;
            this.dwExprFlags = dwFlags;
            this.nRadix = nRadix;
        }

        /// <summary>
        /// Returns true for a plain decimal number or for "0x" followed by hex digits.
        /// </summary>
        private bool IsMemoryAddress(string Expr,out int Address)
        {
            Address = 0;
            // Only text longer than two characters that starts with 0x or 0X takes the hex path;
            // "0x" alone falls to the decimal loop and fails on the x. An empty string makes
            // Expr[0] throw, and EvaluateSync catches that.
            if (Expr[0] == '0' && Expr.Length > 2 && (Expr[1] == 'x' || Expr[1] == 'X'))
            {
                if (Expr.Length > 2)
                {
                    if (Expr[1] == 'x' || Expr[1] == 'X')
                    {
                        for (int i = 2; i < Expr.Length; i++)
                        {
                            if (!HexChar.Contains(Expr[i]))
                            {
                                return false;
                            }
                        }
                        // Convert with base 16 accepts the 0x prefix, so "0x1F" gives 31; values
                        // above 0x7FFFFFFF wrap to negative, and more than eight digits throw
                        // OverflowException.
                        Address = Convert.ToInt32(Expr, 16);
                    }
                }
            }
            else
            {
                foreach (char c in Expr)
                {
                    if (!DecChar.Contains(c))
                    {
                        return false;
                    }
                }
                // Decimal digits only, so no sign is accepted; "4096" gives 4096, and values past
                // int.MaxValue throw OverflowException.
                Address = Convert.ToInt32(Expr, 10);
            }
            return true;
        }

        #region IDebugExpression2 Members

        public int Abort()
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugExpression2.Abort@draleLia.iDebugEngine.Expression");
            return Win32.E_NOTIMPL;
        }

        public int EvaluateAsync(enum_EVALFLAGS dwFlags, IDebugEventCallback2 pExprCallback)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugExpression2.EvaluateAsync@draleLia.iDebugEngine.Expression");

            return Win32.E_NOTIMPL;
        }

        public int EvaluateSync(
            enum_EVALFLAGS dwFlags,
            uint dwTimeout,
            IDebugEventCallback2 pExprCallback,
            out IDebugProperty2 ppResult)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugExpression2.EvaluateSync@draleLia.iDebugEngine.Expression");

            ppResult = null;
            try
            {
                // Function names are tried first; if the process finds no line info, evaluation
                // goes on to the expression checks below when that flag is also set.
                if ((dwExprFlags & enum_PARSEFLAGS.PARSE_FUNCTION_AS_ADDRESS) != 0)
                {
                    LineInfo lineInfo;
                    if (Utils.Succeed(iEngine.DebugProcess.GetLineInfo(pszCode, out lineInfo)))
                    {
                        ppResult = new MemoryDebugProperty(lineInfo.StartAddress, pszCode, iEngine);
                        return Win32.S_OK;
                    }
                }

                if ((dwExprFlags & enum_PARSEFLAGS.PARSE_EXPRESSION) != 0)
                {
                    int Address = 0;
                    // Only the trimmed copy is tested; the symbol lookup below uses pszCode with
                    // any surrounding spaces.
                    if (IsMemoryAddress(pszCode.Trim(), out Address))
                    {
                        Utils.Instance.Logger.LogDebugTrace(String.Format("Evaluate as memory : {0}",Address));
                        ppResult = new MemoryDebugProperty(Address, pszCode, iEngine);
                        return Win32.S_OK;
                    }

                    SymbolInfo symbolInfo;
                    bool bAddDollarSymbol = false;
                    object objDebuggerType;
                    if (Utils.Succeed(Utils.Instance.Metadata.GetMetadata("DebuggerType", out objDebuggerType)))
                    {
                        if ((int)objDebuggerType == (int)enumDebuggerType.gdb)
                        {
                            // For gdb a trailing '$' is added unless the text already holds one
                            // anywhere; it is removed after a successful lookup, so the property
                            // shows the text as typed.
                            if (!pszCode.Contains('$'))
                            {
                                bAddDollarSymbol = true;
                                pszCode = pszCode + "$";
                            }
                        }
                    }

                    // The result code is kept so that its message text can be fetched if the
                    // lookup fails.
                    int result = iEngine.DebugProcess.GetSymbolInfo(pszCode, out symbolInfo);
                    if (Utils.Succeed(result))
                    {
                        Utils.Instance.Logger.LogDebugTrace(String.Format("Evaluate as symbol : {0}",symbolInfo.FullName));
                        if (bAddDollarSymbol)
                        {
                            pszCode = pszCode.Substring(0, pszCode.Length - 1);
                        }
                        ppResult = new SymbolDebugProperty(pszCode,symbolInfo, iEngine);
                        return Win32.S_OK;
                    }
                    String Message = "";
                    iEngine.DebugProcess.GetMessageInfo(result, out Message);
                    // An error is logged only when the process supplies some message text.
                    if (Message != "")
                    {
                        Utils.Instance.Logger.LogError(Message, false);
                    }
                }
            }
            catch(Exception exception)
            {
                Utils.Instance.Logger.LogException(exception);
            }

            // Also the result when neither parse flag is set.
            return VSConstants.S_FALSE;
        }

        #endregion
    }
}
