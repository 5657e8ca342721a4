using System;
using System.Runtime.InteropServices;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Designer for the linker configuration tab (HR32Bit and CPP projects): the ROM and RAM
    /// banks and the startup ROM bank, edited in an LDConfig control.
    /// </summary>
    [ComVisible(true)]
    [Guid("A3F5D2C8-6E19-4B7A-8D40-1C9E7B2F5A64")]
    public class LDConfigDesigner : EVMERIAProjectDesigner
    {
        public LDConfigDesigner()
        {
            this.control = new LDConfig(this);
            this.title = "存储分配";
        }

        protected override void BindProperties()
        {
            ((LDConfig)this.control).BindProperties();
        }
    }
}
