namespace HexEditor
{
    /// <summary>
    /// How many bytes the hex view puts in one group; the (int) value is that byte count.
    /// </summary>
    public enum DisplayMode
    {
        OneByte = 1,
        TwoByte = 2,
        FourByte = 4
    }

    /// <summary>
    /// The ScrollChanged event of HexEditor: the scroll event of its text box, passed on.
    /// </summary>
    public delegate void MemoryTextScrollChangedHandler(object sender, System.Windows.Controls.ScrollChangedEventArgs e);
}
