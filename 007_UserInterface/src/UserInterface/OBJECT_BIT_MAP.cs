using System.Windows.Forms;

namespace UserInterface
{
    /// <summary>
    /// Ties a control of ConditionBreakpointForm to iLen bits of the condition word starting at bit
    /// iPos; iMin and iMax bound the value the bits can hold.
    /// </summary>
    public class OBJECT_BIT_MAP
    {
        public Control obj;
        public int iPos;
        public int iLen;
        public int iMin;
        public int iMax;

        public OBJECT_BIT_MAP(Control obj, int iPos, int iLen)
        {
            this.obj = obj;
            this.iPos = iPos;
            this.iLen = iLen;
            this.iMin = 0;
            this.iMax = (1 << iLen) - 1;
        }
    }
}
