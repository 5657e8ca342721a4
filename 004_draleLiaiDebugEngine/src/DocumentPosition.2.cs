/*
 * Wraps a LineInfo as a document position, giving its file name and a one-line range, and tells
 * whether a given document has the same file name.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using WeldeLia;

namespace draleLia.iDebugEngine
{
    public class DocumentPosition : IDebugDocumentPosition2
    {
        LineInfo iLineInfo;
        public DocumentPosition(LineInfo iLineInfo)
        {
            this.iLineInfo = iLineInfo;
        }

        public int GetDocument(out IDebugDocument2 ppDoc)
        {
            Utils.Instance.Logger.LogDebugTrace("[Not Implemented] IDebugDocumentPosition2.GetDocument@draleLia.iDebugEngine.DocumentPosition");
            ppDoc = null;
            return Constants.E_NOTIMPL;
        }

        public int GetFileName(out string pbstrFileName)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDocumentPosition2.GetFileName@draleLia.iDebugEngine.DocumentPosition");
            // Returns the file name exactly as stored, without the slash changes that
            // DocumentContext.GetName applies.
            pbstrFileName = iLineInfo.FileName;
             return Constants.S_OK;
        }

        /// <summary>
        /// Both ends are column 0 of VsLineNo; null arrays are skipped and only element 0 is
        /// written.
        /// </summary>
        public int GetRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition)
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
            
            return Constants.S_OK;
        }

        /// <summary>
        /// Asks the document for its GN_FILENAME name and compares it with the stored name using
        /// ordinary case-sensitive string equality, returning E_INVALIDARG when they differ.
        /// </summary>
        public int IsPositionInDocument(IDebugDocument2 pDoc)
        {
            string curDocName;
            pDoc.GetName(enum_GETNAME_TYPE.GN_FILENAME, out curDocName);
            if (curDocName == iLineInfo.FileName)
            {
                return Constants.S_OK;
            }
            return VSConstants.E_INVALIDARG;
        }
    }
}
