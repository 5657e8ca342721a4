/*
 * Describes the source location of one CodeContext to the debugger, using the LineInfo that
 * CodeContext.GetDocumentContext looked up. It answers only with a file name and a one-line
 * position. Comparison, code-context enumeration, document access, language info and seeking all
 * return E_NOTIMPL.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Debugger.Interop;
using WeldeLia;

namespace draleLia.iDebugEngine
{
    public class DocumentContext : IDebugDocumentContext2
    {
        /// <summary>
        /// Supplies FileName and VsLineNo for every answer; the class never refreshes it after
        /// construction.
        /// </summary>
        private readonly LineInfo iLineInfo;
        readonly CodeContext iCodeContext;
        LineInfo[] StatementRange = new LineInfo[2];


        public DocumentContext(LineInfo iLineInfo, CodeContext iCodeContext)
        {
            this.iLineInfo = iLineInfo;
            this.iCodeContext = iCodeContext;
        }

        public int Compare(enum_DOCCONTEXT_COMPARE Compare, IDebugDocumentContext2[] rgpDocContextSet, uint dwDocContextSetLen, out uint pdwDocContext)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugDocumentContext2.Compare@draleLia.iDebugEngine.DocumentContext");
            pdwDocContext = 0;
            return Constants.E_NOTIMPL;
        }

        public int EnumCodeContexts(out IEnumDebugCodeContexts2 ppEnumCodeCxts)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugDocumentContext2.EnumCodeContexts@draleLia.iDebugEngine.DocumentContext");
            ppEnumCodeCxts = null;
            return Constants.E_NOTIMPL;
        }

        public int GetDocument(out IDebugDocument2 ppDocument)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugDocumentContext2.GetDocument@draleLia.iDebugEngine.DocumentContext");
            ppDocument = null;
            return Constants.E_NOTIMPL;
        }

        public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugDocumentContext2.GetLanguageInfo@draleLia.iDebugEngine.DocumentContext");
            return Constants.E_NOTIMPL;
        }

        public int GetName(enum_GETNAME_TYPE gnType, out string pbstrFileName)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDocumentContext2.GetName@draleLia.iDebugEngine.DocumentContext");
            // gnType is ignored and the same path is returned for every name type: doubled
            // backslashes collapse to one and forward slashes become backslashes, so src/main.c
            // becomes src\main.c. The log line records the file name before this change.
            pbstrFileName = iLineInfo.FileName.Replace("\\\\", "\\").Replace("/", "\\");
            Utils.Instance.Logger.LogDebugMessage(String.Format("iLineInfo.FileName = {0}", iLineInfo.FileName));
            return Constants.S_OK;
        }

        /// <summary>
        /// Reports a zero-width range at column 0 of VsLineNo for both ends; a null array is
        /// skipped, otherwise only element 0 is written.
        /// </summary>
        public int GetSourceRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDocumentContext2.GetSourceRange@draleLia.iDebugEngine.DocumentContext");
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
        /// Same result as GetSourceRange: the statement is treated as the single line VsLineNo.
        /// </summary>
        public int GetStatementRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition)
        {
            Utils.Instance.Logger.LogDebugTrace("IDebugDocumentContext2.GetStatementRange@draleLia.iDebugEngine.DocumentContext");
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

        public int Seek(int nCount, out IDebugDocumentContext2 ppDocContext)
        {
            Utils.Instance.Logger.LogDebugTrace("[NotImplemented] IDebugDocumentContext2.Seek@draleLia.iDebugEngine.DocumentContext");
            ppDocContext = null;
            return Constants.E_NOTIMPL;
        }
    }
}
