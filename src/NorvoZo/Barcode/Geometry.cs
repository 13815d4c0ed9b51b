namespace NorvoZo.Barcode
{
    public struct DoubleSize
    {
        public double Width;
        public double Height;

        public DoubleSize(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct DoublePoint
    {
        public double X;
        public double Y;

        public DoublePoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public struct DoubleRect
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;

        public DoubleRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public DoubleSize GetSize()
        {
            return new DoubleSize(Width, Height);
        }
    }

    /// <summary>
    /// Offset of the barcode box inside the image, in document units.
    /// </summary>
    public struct BoundingBoxOffset
    {
        public float wX;
        public float wY;

        public BoundingBoxOffset(float x, float y)
        {
            wX = x;
            wY = y;
        }
    }

    /// <summary>
    /// The control size in pixels, as stored with the saved settings.
    /// </summary>
    public struct BarcodeSize
    {
        public double wWidth;
        public double wHeight;

        public BarcodeSize(double width, double height)
        {
            wWidth = width;
            wHeight = height;
        }
    }

    /// <summary>
    /// Converts between pixels at a given DPI and document units of 1/300 inch.
    /// </summary>
    public static class UnitConverter
    {
        private const float m_fDocumentUnitsPerInch = 300f;

        public static DoubleSize ToDocumentUnits(DoubleSize p_dsSize, float p_fDpiX, float p_fDpiY)
        {
            return new DoubleSize(ToDocumentUnits((float)p_dsSize.Width, p_fDpiX), ToDocumentUnits((float)p_dsSize.Height, p_fDpiY));
        }

        public static float ToDocumentUnits(float p_fPixels, float p_fDpi)
        {
            return p_fPixels * m_fDocumentUnitsPerInch / p_fDpi;
        }

        public static float ToPixels(float p_fDocumentUnits, float p_fDpi)
        {
            return p_fDocumentUnits * p_fDpi / m_fDocumentUnitsPerInch;
        }
    }
}
