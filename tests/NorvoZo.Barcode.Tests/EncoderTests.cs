/*
 * Encodes sample text in four symbologies through the engine and redraws the produced bars as a
 * picture that ZXing.Net must read back to the same text. It also checks the bar and text layout
 * the engine leaves in its result and text item.
 */
using System.Linq;
using NorvoZo.Barcode;
using Xunit;
using ZXing.OneD;
using ZXing.PDF417;

namespace NorvoZo.Barcode.Tests
{
    public class EncoderTests
    {
        [Fact]
        public void Code128AReadsBack()
        {
            ZenviRoCore core = Symbols.Encode(BarcodeType.Code_128A, "HELLO-42\t");
            // The trailing tab is a control character that Code 128 set A can carry, and it must
            // survive the round trip.
            Assert.Equal("HELLO-42\t", Symbols.Decode(core, 50, new Code128Reader()));
            Assert.Equal(core.m_rcCheckSum.ucMaxBarsWidth, core.m_tbTextItem.CodeWidth);
            // A linear code leaves CodeHeight unset. Compare the PDF417 case, where it equals the
            // symbol height.
            Assert.Null(core.m_tbTextItem.CodeHeight);
        }

        [Fact]
        public void Gs1128ReadsBackWithFnc1BetweenElements()
        {
            ZenviRoCore core = Symbols.Encode(BarcodeType.EAN128, "(01)09501101530003(10)ABC");
            Assert.Equal("]C10109501101530003\u001d10ABC", Symbols.Decode(core, 50, new Code128Reader(), true));
            Assert.Equal("(01)09501101530003(10)ABC", core.m_tbTextItem.DisplayText);
        }

        [Fact]
        public void Ean13AddsTheCheckDigitAndDrawsDigitsAndGuards()
        {
            ZenviRoCore core = Symbols.Encode(BarcodeType.EAN13, "400638133393");
            // Check digit for the 12 digits: weights 1,3,1,3… give 89, and (10 − 89 % 10) % 10 =
            // 1.
            Assert.Equal("4006381333931", Symbols.Decode(core, 50, new EAN13Reader()));

            BarcodeResult result = core.m_rcCheckSum;
            // 95 modules is 3 (start guard) + 42 + 5 (centre guard) + 42 + 3 (end guard).
            Assert.Equal(95, result.ucMaxBarsWidth);
            // A bar reaches full height exactly when it lies in a guard (modules 0–2, 45–49,
            // 92–94).
            Assert.All(result.m_arlCodeBarsWidth, bar =>
                Assert.Equal(bar.wX < 3 || (bar.wX >= 45 && bar.wX < 50) || bar.wX >= 92, bar.wHeight == result.ucMaxBarsHeight));
            Assert.Equal("4006381333931", string.Concat(result.m_arlStrings.Select(s => s.sString)));
            // The first digit is drawn left of the symbol, at a negative x.
            Assert.True(result.m_arlStrings[0].wPosition.wX < 0);
        }

        [Fact]
        public void Pdf417ReadsBackInRowsThreeModulesHigh()
        {
            ZenviRoCore core = Symbols.Encode(BarcodeType.PDF417, "PDF417 in rows, 3 modules high!");
            Assert.Equal("PDF417 in rows, 3 modules high!", Symbols.Decode(core, 3, new PDF417Reader()));
            // Every bar starts on a row boundary, since rows are 3 height units apart.
            Assert.All(core.m_rcCheckSum.m_arlCodeBarsWidth, bar => Assert.Equal(0, bar.wY % 3));
            Assert.Equal(core.m_rcCheckSum.ucMaxBarsHeight, core.m_tbTextItem.CodeHeight);
        }
    }
}
