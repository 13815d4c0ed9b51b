namespace NorvoZo.Barcode
{
    /// <summary>
    /// A colour as ARGB channels, with an optional name that the control prefers when it converts.
    /// </summary>
    public class InternalColor
    {
        public int Alpha;
        public int Red;
        public int Green;
        public int Blue;
        public bool ExtraColor;
        public string ExtraColorString;

        public InternalColor()
        {
        }

        public InternalColor(string p_sName)
        {
            ExtraColor = true;
            ExtraColorString = p_sName;
        }
    }
}
