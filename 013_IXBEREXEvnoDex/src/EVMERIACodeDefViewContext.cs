/*
 * Hands one fixed code location (file, line, column and symbol name) to Visual Studio's code
 * definition window through IVsCodeDefViewContext. The constructor captures all four values. Every
 * getter then returns its stored value with 0 (S_OK) and ignores the item index.
 */
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;

namespace IXBEREX.EvnoDex
{
    class EVMERIACodeDefViewContext : IVsCodeDefViewContext
    {
        int mCol = -1;
        int mLine = -1;
        string mFileName;
        string mSymbolName;

        public EVMERIACodeDefViewContext(int col, int line, string filename, string symbolname)
        {
            mCol = col;
            mLine = line;
            mFileName = filename;
            mSymbolName = symbolname;
        }
        public int GetCol(uint iItem, out uint piCol)
        {
            piCol = (uint)mCol;
            return 0;
        }

        public int GetCount(out uint pcItems)
        {
            // Exactly one item is reported, which is why every getter can ignore iItem.
            pcItems = 1;
            return 0;
        }

        public int GetFileName(uint iItem, out string pbstrFilename)
        {
            pbstrFilename = mFileName;
            return 0;
        }

        public int GetLine(uint iItem, out uint piLine)
        {
            piLine = (uint)mLine;
            return 0;
        }

        public int GetSymbolName(uint iItem, out string pbstrSymbolName)
        {
            pbstrSymbolName = mSymbolName;
            return 0;
        }
    }
}
