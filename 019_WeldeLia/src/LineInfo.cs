/*
 * Ties a start address to a source file, line number and function name; the two string fields
 * start as empty strings, not null, when the default constructor is used.
 */
using System;


namespace WeldeLia
{
    [Serializable]
    public sealed class LineInfo
    {
        public int    StartAddress;
        public string FileName = "";
        public int    LineNo;
        public string FunctionName = "";
        public LineInfo()
        {
            ;
        }

        public LineInfo(
            int iStartAddress,
            string iFileName,
            int iLineNo,
            string iFunctionName
            )
        {
            this.StartAddress = iStartAddress;
            this.FileName = iFileName;
            this.LineNo = iLineNo;
            this.FunctionName = iFunctionName;
        }

        /// <summary>
        /// VS的行号从0开始
        /// </summary>
        public int VsLineNo
        {
            // LineNo stays one-based and only this view is shifted: a stored LineNo of 10 yields
            // 9.
            get
            {
                return LineNo - 1;
            }
        }
    }
}
