using System;
using NorvoZo.Barcode;
using NorvoZo.WPF.Barcode;

namespace SaveBarcodePng
{
    /// <summary>
    /// Makes a barcode control in code and writes it to a PNG file.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            ZenviRoControl barcode = new ZenviRoControl();
            barcode.BarcodeType = BarcodeType.EAN13;
            barcode.Text = "400638133393";
            barcode.SaveImage(args.Length > 0 ? args[0] : "barcode.png", ImageFormat.PNG);
        }
    }
}
