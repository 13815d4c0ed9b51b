using NorvoZo.Barcode;
using Xunit;

namespace NorvoZo.Barcode.Tests
{
    public class MicroPdf417Tests
    {
        [Theory]
        [InlineData("HELLO WORLD")]
        [InlineData("Hello World 123")]
        [InlineData("1234567890123456789012345678901234")]
        [InlineData("\u00e9\u00e0\u00fc\u00f6\u00e4\u00df\u00e7")]
        [InlineData("\u00e9\u00e0\u00fc\u00f6\u00e4\u00df")]
        public void SymbolMatchesZint(string text)
        {
            ZenviRoCore core = Symbols.Encode(BarcodeType.MicroPDF417, text);
            bool[][] rows = Symbols.Rows(core, 2);
            // zint is told the engine's column count: its own choice of size is not always the
            // smallest that holds the data.
            int width = rows[0].Length;
            int columns = (width - 21) % 17 == 0 ? (width - 21) / 17 : (width - 31) / 17;
            bool[][] reference = Symbols.Zint("-b 84 --cols=" + columns + " -d \"" + text + "\"", width);
            Assert.Equal(Symbols.Text(reference), Symbols.Text(rows));
        }
    }
}
