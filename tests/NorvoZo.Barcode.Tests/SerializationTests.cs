/*
 * Round-trips the engine's settings through Save and Load against a fake control that the core
 * reaches through ControlReference. Load does not fill the core; it hands a
 * ZenviRoControlSerializationData to the control, which the fake keeps for inspection. Input that
 * is not saved settings must fail with InvalidDataException. The BarcodeTypeSettings wrapper must
 * re-encode, ask the control to redraw and raise PropertyChanged.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using NorvoZo.Barcode;
using Xunit;

namespace NorvoZo.Barcode.Tests
{
    public class SerializationTests
    {
        /// <summary>
        /// Has the members that the engine reaches on the control by name.
        /// </summary>
        private class FakeControl
        {
            /// <summary>
            /// Holds whatever Load passed to LoadSerializedData.
            /// </summary>
            public ZenviRoControlSerializationData Loaded;
            /// <summary>
            /// Counts the UpdateImage calls, i.e. the redraw requests.
            /// </summary>
            public int Updates;
            public int Angle { get; set; }
            internal BarcodeSize ControlSize { get; set; }
            internal InternalColor BackColorAsInternalColor { get; set; }
            internal InternalColor ForeColorAsInternalColor { get; set; }
            internal void LoadSerializedData(ZenviRoControlSerializationData data) { Loaded = data; }
            internal void UpdateImage() { Updates++; }
        }

        /// <summary>
        /// Binding a second core to the same fake lets Load on it deliver the data saved by the
        /// first.
        /// </summary>
        private static ZenviRoCore Core(FakeControl control)
        {
            ZenviRoCore core = new ZenviRoCore();
            core.m_oParent = new ControlReference(control);
            return core;
        }

        [Fact]
        public void SaveThenLoadGivesBackEveryField()
        {
            FakeControl control = new FakeControl
            {
                Angle = 90,
                ControlSize = new BarcodeSize(200, 80),
                BackColorAsInternalColor = new InternalColor("White") { Alpha = 255, Red = 255, Green = 255, Blue = 255 },
                ForeColorAsInternalColor = new InternalColor { Alpha = 255, Red = 10, Green = 20, Blue = 30 }
            };
            ZenviRoCore core = Core(control);
            // The type is set before the text, as in Symbols.Encode.
            core.setBarcodeType(BarcodeType.EAN13);
            core.setBarcodeType("400638133393");
            core.m_tbTextItem.AdditionalTextAlignment = Alignment.BottomRight;
            core.m_tbTextItem.ShowText = false;

            StringWriter writer = new StringWriter();
            core.Save(writer);
            Core(control).Load(new StringReader(writer.ToString()));

            ZenviRoControlSerializationData data = control.Loaded;
            Assert.Equal(Alignment.BottomRight, data.m_aAdditionalTextAlignment);
            Assert.Equal(90, data.m_iAngle);
            Assert.Equal("400638133393", data.m_tbTextItem_sText);
            // The upper text length equals the 12 characters of the text.
            Assert.Equal(12, data.m_tbTextItem_iUpperTextLength);
            Assert.Equal(BarcodeType.EAN13, data.m_ctBarcodeType);
            Assert.Equal(200, data.m_inSize.wWidth);
            Assert.Equal(80, data.m_inSize.wHeight);
            Assert.True(data.m_tbTextItem_BackColor.ExtraColor);
            Assert.Equal("White", data.m_tbTextItem_BackColor.ExtraColorString);
            Assert.Equal(255, data.m_tbTextItem_BackColor.Blue);
            Assert.False(data.m_tbTextItem_ForeColor.ExtraColor);
            Assert.Equal(30, data.m_tbTextItem_ForeColor.Blue);
            Assert.False(data.m_tbTextItem_bShowText);
        }

        [Fact]
        public void LoadingAStreamThatIsNotSavedSettingsSaysSo()
        {
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes("<html><body/></html>"));
            // The HTML is well-formed XML but not settings, so Load must reject it with a message
            // saying so.
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => Core(new FakeControl()).Load(stream, SerializationFormat.Xml));
            Assert.Contains("not barcode settings", error.Message);
        }

        [Fact]
        public void ShowCheckValueEncodesAgainRedrawsAndNotifiesAndFollowsTheType()
        {
            FakeControl control = new FakeControl();
            ZenviRoCore core = Core(control);
            core.setBarcodeType(BarcodeType.EAN13);
            BarcodeTypeSettings settings = new BarcodeTypeSettings(core, control);
            string changed = null;
            settings.PropertyChanged += (sender, e) => changed = e.PropertyName;

            // Turning the check value off re-encodes the symbol. The display text and the drawn
            // strings drop the check digit, leaving 12 characters, and the control is redrawn
            // once.
            settings.ShowCheckValue = false;

            Assert.Equal("ShowCheckValue", changed);
            Assert.Equal(1, control.Updates);
            Assert.Equal("400638133393", core.m_tbTextItem.DisplayText);
            Assert.Equal(12, core.m_rcCheckSum.m_arlStrings.Count);

            // HasCheckValue follows the core's current type: it is true for EAN-13 and false after
            // the same settings object sees the type switch to PDF417.
            Assert.True(settings.HasCheckValue);
            core.setBarcodeType(BarcodeType.PDF417);
            Assert.False(settings.HasCheckValue);
        }
    }
}
