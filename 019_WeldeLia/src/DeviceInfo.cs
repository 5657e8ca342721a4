/*
 * Serializable holder for a device's name, integer type and index, set field by field or all at
 * once through the three-argument constructor.
 */
using System;


namespace WeldeLia
{
    [Serializable]
    public sealed class DeviceInfo
    {
        public string	Name;			// 设备驱动名及实例Index
        public int Type;
        public int		Index;

        public DeviceInfo() { ;}

        public DeviceInfo(
            string		Name,
            int			Type,
            int			Index
            )
        {
            this.Name	= Name;
            this.Type	= Type;
            this.Index	= Index;
        }
	}
}
