/*
 * Presents one resolved source location (a LineInfo) to the debugger as a document context, paired
 * with the CodeContext it came from. Only the file name and the line are served: GetName
 * normalises path separators, and both range queries return a single point at the line's VsLineNo,
 * column 0. Compare, Seek, EnumCodeContexts, GetDocument and GetLanguageInfo return E_NOTIMPL.
 */
using vsDebugger = Microsoft.VisualStudio.Debugger.Interop;
using iEngine = WeldeLia;
using System;
using Microsoft.VisualStudio;


namespace draleLia.iDebugEngine
{
    public class DocumentContext : vsDebugger.IDebugDocumentContext2
    {
        readonly iEngine.LineInfo iLineInfo;
        /// <summary>
        /// Kept alongside the line data; it is null when a DebugStackFrame builds this before its
        /// GetCodeContext has been called.
        /// </summary>
        readonly CodeContext iCodeContext;
        iEngine.LineInfo[] StatementRange = new iEngine.LineInfo[2];

        public DocumentContext(iEngine.LineInfo iLineInfo, CodeContext iCodeContext)
        {
            this.iLineInfo = iLineInfo;
            this.iCodeContext = iCodeContext;
        }
        #region IDebugDocumentContext2 Members

        public int Compare(vsDebugger.enum_DOCCONTEXT_COMPARE Compare, vsDebugger.IDebugDocumentContext2[] rgpDocContextSet, uint dwDocContextSetLen, out uint pdwDocContext)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugDocumentContext2.Compare@draleLia.iDebugEngine.DocumentContext");
            pdwDocContext = 0;
            return VSConstants.E_NOTIMPL;
        }

        public int EnumCodeContexts(out vsDebugger.IEnumDebugCodeContexts2 ppEnumCodeCxts)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugDocumentContext2.EnumCodeContexts@draleLia.iDebugEngine.DocumentContext");
            ppEnumCodeCxts = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetDocument(out vsDebugger.IDebugDocument2 ppDocument)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugDocumentContext2.GetDocument@draleLia.iDebugEngine.DocumentContext");
            ppDocument = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugDocumentContext2.GetLanguageInfo@draleLia.iDebugEngine.DocumentContext");
            return VSConstants.E_NOTIMPL;
        }

        public int GetName(vsDebugger.enum_GETNAME_TYPE gnType, out string pbstrFileName)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDocumentContext2.GetName@draleLia.iDebugEngine.DocumentContext");
            // gnType is ignored, so every name kind gets this same string. Doubled backslashes
            // collapse first, then forward slashes become backslashes, so both C:/src/main.c and
            // C:\\src\\main.c yield C:\src\main.c. A null FileName throws here, since no handler
            // surrounds this call.
            pbstrFileName = iLineInfo.FileName.Replace("\\\\", "\\").Replace("/","\\");
            // The log records the raw name, before normalisation.
            Utils.Instance.Logger.LogDebugMessage(String.Format("iLineInfo.FileName = {0}", iLineInfo.FileName));
            return VSConstants.S_OK;
        }

        public int GetSourceRange(vsDebugger.TEXT_POSITION[] pBegPosition, vsDebugger.TEXT_POSITION[] pEndPosition)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDocumentContext2.GetSourceRange@draleLia.iDebugEngine.DocumentContext");

			// Start and end are the same position, so the range covers the start of one line; a
			// null array skips that end but still returns S_OK.
			if (pBegPosition != null)
			{
				pBegPosition[0].dwLine = (uint)iLineInfo.VsLineNo;
				pBegPosition[0].dwColumn = 0;
			}
			if (pEndPosition != null)
			{
				pEndPosition[0].dwLine = (uint)iLineInfo.VsLineNo;
				pEndPosition[0].dwColumn = 0;
			}

            return VSConstants.S_OK;
        }

        public int GetStatementRange(vsDebugger.TEXT_POSITION[] pBegPosition, vsDebugger.TEXT_POSITION[] pEndPosition)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDocumentContext2.GetStatementRange@draleLia.iDebugEngine.DocumentContext");

            // Same result as GetSourceRange: the statement is taken to be line VsLineNo, column 0.
            if (pBegPosition != null)
            {
                pBegPosition[0].dwLine = (uint)iLineInfo.VsLineNo;
                pBegPosition[0].dwColumn = 0;
            }
            if (pEndPosition != null)
            {
                pEndPosition[0].dwLine = (uint)iLineInfo.VsLineNo;
                pEndPosition[0].dwColumn = 0;
            }
            return VSConstants.S_OK;
        }

        public int Seek(int nCount, out vsDebugger.IDebugDocumentContext2 ppDocContext)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugDocumentContext2.Seek@draleLia.iDebugEngine.DocumentContext");
            ppDocContext = null;
            return VSConstants.E_NOTIMPL;
        }
        #endregion
    }
}
