/*
 * Lists six image formats, each with a fixed value from 0 to 5.
 */
namespace NorvoZo.WPF.Barcode
{
    public enum ImageFormat
    {
        BMP                 = 0,
        JPEG                = 1,
        PNG                 = 2,
        TIFF                = 3,
        GIF                 = 4,
        WMP                 = 5
    }
}
