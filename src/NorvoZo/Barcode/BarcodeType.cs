namespace NorvoZo.Barcode
{
    /// <summary>
    /// The symbologies the control draws. Code_128A is the default.
    /// </summary>
    public enum BarcodeType
    {
        Code_128A,
        EAN13,
        EAN128,
        PDF417,
        MicroPDF417,
        MaxiCode
    }

    /// <summary>
    /// Position of the barcode inside the control.
    /// </summary>
    public enum Alignment
    {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }

    /// <summary>
    /// Position of the human-readable text, above or below the bars.
    /// </summary>
    public enum TextAlignment
    {
        Top,
        Bottom
    }

    public enum SerializationFormat
    {
        Xml
    }
}
