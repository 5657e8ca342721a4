/*
 * Wraps a LineInfo as a document position: it reports the file name and a single-line range at
 * VsLineNo, column 0, and tests membership in a document by file name.
 */
using Microsoft.VisualStudio;
using iEngine = WeldeLia;
using vsDebugger = Microsoft.VisualStudio.Debugger.Interop;

namespace draleLia.iDebugEngine
{
    public class DocumentPosition : vsDebugger.IDebugDocumentPosition2
    {
        private iEngine.LineInfo iLineInfo;

        public DocumentPosition(iEngine.LineInfo iLineInfo)
        {
            this.iLineInfo = iLineInfo;
        }
        #region IDebugDocumentPosition2 Members

        public int GetDocument(out vsDebugger.IDebugDocument2 ppDoc)
        {
            Utils.Instance.Logger.LogDebugTrace("[Not Implemented] IDebugDocumentPosition2.GetDocument@draleLia.iDebugEngine.DocumentPosition");
            ppDoc = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetFileName(out string pbstrFileName)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDocumentPosition2.GetFileName@draleLia.iDebugEngine.DocumentPosition");
            // Unlike DocumentContext.GetName, the file name is returned exactly as stored, with no
            // separator normalisation.
            pbstrFileName = iLineInfo.FileName;
            return VSConstants.S_OK;
        }

        public int GetRange(vsDebugger.TEXT_POSITION[] pBegPosition, vsDebugger.TEXT_POSITION[] pEndPosition)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDocumentPosition2.GetRange@draleLia.iDebugEngine.DocumentPosition");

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

        public int IsPositionInDocument(vsDebugger.IDebugDocument2 pDoc)
        {
            string szDocName;
            // GetName's result code is ignored, and membership is an exact, case-sensitive string
            // comparison, so "C:/a.c" and "C:\a.c" count as different documents and yield
            // E_INVALIDARG.
            pDoc.GetName(vsDebugger.enum_GETNAME_TYPE.GN_FILENAME, out szDocName);

            if (szDocName == iLineInfo.FileName)
                return VSConstants.S_OK;

            return VSConstants.E_INVALIDARG;
        }

        #endregion
    }
}
