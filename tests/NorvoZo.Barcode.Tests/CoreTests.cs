/*
 * Checks the core's validation, fallback and layout rules with xUnit. An invalid or empty text
 * falls back to the type's default text, and trimming or a type change keeps a valid text.
 * IsTextValid accepts and rejects around each type's limits, and CalcBoundingBox offsets follow
 * the alignment.
 */
using NorvoZo.Barcode;
using Xunit;

namespace NorvoZo.Barcode.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Each case fails a different check: lower case above 95 for Code_128A, a check digit of 2
        /// where 1 is due, GS1 text without parentheses, an empty text and null.
        /// </summary>
        [Theory]
        [InlineData(BarcodeType.Code_128A, "lower case")]
        [InlineData(BarcodeType.EAN13, "4006381333932")]
        [InlineData(BarcodeType.EAN128, "0109501101530003")]
        [InlineData(BarcodeType.MaxiCode, "")]
        [InlineData(BarcodeType.MicroPDF417, null)]
        public void InvalidOrEmptyTextFallsBackToTheDefaultText(BarcodeType type, string text)
        {
            ZenviRoCore core = Symbols.Encode(type, text);
            Assert.Equal(ZenviRoCore.GetDefaultText(type), core.m_tbTextItem.Text);
            Assert.Equal(core.m_tbTextItem.Text.Length, core.m_tbTextItem.UpperTextLength);
            // MaxiCode output is shapes, so its result is checked in m_arlLinesArcsFIM; every
            // other case must have bars.
            Assert.NotEmpty(type == BarcodeType.MaxiCode ? (System.Collections.ICollection)core.m_rcCheckSum.m_arlLinesArcsFIM : core.m_rcCheckSum.m_arlCodeBarsWidth);
        }

        [Fact]
        public void UpperTextLengthKeepsTheLeadingCharactersAndATypeChangeKeepsAValidText()
        {
            ZenviRoCore core = Symbols.Encode(BarcodeType.Code_128A, "ABCDEF");
            core.setBarcodeType(3);
            Assert.Equal("ABC", core.m_tbTextItem.Text);
            Assert.Equal(3, core.m_tbTextItem.UpperTextLength);

            // ABC is valid for PDF417 too, so the type change keeps it instead of falling back to
            // the default.
            core.setBarcodeType(BarcodeType.PDF417);
            Assert.Equal("ABC", core.m_tbTextItem.Text);
            Assert.True(core.m_bsSettings.m_bIs2DBarcode);
        }

        [Theory]
        [InlineData(BarcodeType.Code_128A, "A", 1, true)]
        [InlineData(BarcodeType.Code_128A, "A", 80, true)]
        [InlineData(BarcodeType.Code_128A, "A", 81, false)]
        [InlineData(BarcodeType.EAN13, "4", 11, false)]
        [InlineData(BarcodeType.EAN13, "4", 12, true)]
        [InlineData(BarcodeType.EAN13, "4006381333931", 1, true)]
        [InlineData(BarcodeType.EAN13, "40063813339A", 1, false)]
        [InlineData(BarcodeType.EAN128, "(01)1", 1, true)]
        [InlineData(BarcodeType.EAN128, "(01)", 1, false)]
        [InlineData(BarcodeType.PDF417, "A", 1800, true)]
        [InlineData(BarcodeType.PDF417, "A", 1801, false)]
        [InlineData(BarcodeType.PDF417, "\u0100", 1, false)]
        [InlineData(BarcodeType.MicroPDF417, "A", 250, true)]
        [InlineData(BarcodeType.MicroPDF417, "A", 252, false)]
        [InlineData(BarcodeType.MicroPDF417, "1", 366, true)]
        [InlineData(BarcodeType.MaxiCode, "A", 93, true)]
        [InlineData(BarcodeType.MaxiCode, "A", 94, false)]
        [InlineData(BarcodeType.MaxiCode, "1", 138, true)]
        [InlineData(BarcodeType.MaxiCode, "1", 139, false)]
        public void IsTextValidAtTheLimits(BarcodeType type, string unit, int repeat, bool valid)
        {
            // Repeats unit repeat times. The MicroPDF417 and MaxiCode letter cases fail on
            // codeword capacity well below their length limits, while the digit cases reach the
            // length limit itself.
            string text = string.Concat(System.Linq.Enumerable.Repeat(unit, repeat));
            string message;
            Assert.Equal(valid, ZenviRoCore.IsTextValid(type, text, out message));
            Assert.Equal(valid, message == null);
        }

        [Theory]
        [InlineData(Alignment.TopLeft, 0, 0)]
        [InlineData(Alignment.MiddleCenter, 50, 20)]
        [InlineData(Alignment.BottomRight, 100, 40)]
        public void CalcBoundingBoxPlacesTheBoxByTheAlignment(Alignment alignment, float x, float y)
        {
            // The free space is 100 by 40, so middle-centre gets half of each and bottom-right all
            // of it.
            BoundingBoxOffset offset = new ZenviRoCore().CalcBoundingBox(new DoubleSize(300, 100), new DoubleSize(200, 60), alignment);
            Assert.Equal(x, offset.wX);
            Assert.Equal(y, offset.wY);
        }
    }
}
