/*
 * Turns a barcode type and text into drawable output, and saves or loads the control's settings as
 * XML. Each setBarcodeType overload ends in updateText. updateText checks the text with
 * IsTextValid and falls back to GetDefaultText when the check fails. It then encodes by type,
 * through the ZXing.Net writers or the MicroPDF417 and MaxiCode encoders, and stores the result in
 * m_rcCheckSum and the symbol's sizes in m_tbTextItem. The static limit and validity methods also
 * work alone, to check a text before it is set. Saving and loading both go through one
 * XmlSerializer and through m_oParent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using ZXing;
using ZXing.OneD;
using ZXing.PDF417;
using ZXing.PDF417.Internal;

namespace NorvoZo.Barcode
{
    /// <summary>
    /// The barcode engine behind the control: holds the text and settings, checks the text,
    /// encodes it into bars or shapes, and saves and loads the control's settings.
    /// </summary>
    public class ZenviRoCore
    {
        /// <summary>Height of a full linear bar, in height units.</summary>
        private const int m_iBarHeight = 50;
        /// <summary>Height of the EAN-13 data bars, shorter than the guard bars.</summary>
        private const int m_iShortBarHeight = 45;
        /// <summary>Separates the GS1 element strings in the text handed to the Code 128 writer.</summary>
        private const char m_cFnc1 = '\u00f1';
        /// <summary>
        /// Built once and shared, because constructing an XmlSerializer for a type generates
        /// serialization code, which is costly. Every Save and Load overload uses this instance.
        /// </summary>
        private static readonly XmlSerializer m_xsSerializer = new XmlSerializer(typeof(ZenviRoControlSerializationData));
        /// <summary>
        /// Matches one or more groups, each an identifier of 2 to 4 digits in parentheses followed
        /// by at least one printable ASCII character other than a parenthesis. (01)1 matches, while
        /// (01) and 0109501101530003 do not.
        /// </summary>
        private static readonly Regex m_rxGs1 = new Regex(@"^(\(\d{2,4}\)[\x20-\x27\x2A-\x7E]+)+$");

        public TextItem m_tbTextItem = new TextItem();
        public BarcodeSettings m_bsSettings = new BarcodeSettings(BarcodeType.Code_128A);
        /// <summary>
        /// Holds the output of the last encoding and is replaced whole by each updateText call.
        /// </summary>
        public BarcodeResult m_rcCheckSum = new BarcodeResult();
        /// <summary>
        /// Saved as the type by createSerializationData, while encoding goes by
        /// m_bsSettings.m_ctType; setBarcodeType(BarcodeType) sets both.
        /// </summary>
        public BarcodeType m_ctBarcodeType = BarcodeType.Code_128A;
        /// <summary>
        /// Must be set before saving or loading, since saving reads angle, size and colours from it
        /// and loading hands the data to it.
        /// </summary>
        public ControlReference m_oParent;

        #region Encoding

        /// <summary>
        /// Selects the type's settings, then checks and encodes the current text for it.
        /// </summary>
        public void setBarcodeType(BarcodeType p_ctType)
        {
            m_ctBarcodeType = p_ctType;
            // The settings and check-digit flags are rebuilt only on a real type change, so
            // selecting the current type again keeps a ShowCheckValue the caller turned off.
            if (m_bsSettings.m_ctType != p_ctType)
            {
                m_bsSettings = new BarcodeSettings(p_ctType);
                m_tbTextItem.HasCheckValue = m_tbTextItem.ShowCheckValue = p_ctType == BarcodeType.EAN13;
            }
            // Re-encodes the current text for the new type. A text that is invalid there, such as
            // lower case switched to Code_128A, becomes the new type's default text.
            updateText(m_tbTextItem.Text);
        }

        /// <summary>
        /// Takes the new text whole, then checks and encodes it.
        /// </summary>
        public void setBarcodeType(string p_sText)
        {
            // The text is not cut to fit: a text that is too long or otherwise invalid is replaced
            // by the default.
            updateText(p_sText);
        }

        /// <summary>
        /// Keeps the first p_iLength characters of the text, then checks and encodes them.
        /// </summary>
        public void setBarcodeType(int p_iLength)
        {
            string sText = m_tbTextItem.Text ?? "";
            // The length is clamped to 0..Text.Length. "ABCDEF" with 3 gives "ABC", a length past
            // the end keeps the whole text, and 0 or less gives an empty text, which updateText
            // replaces with the default.
            updateText(sText.Substring(0, Math.Max(0, Math.Min(p_iLength, sText.Length))));
        }

        public void setBackColor(InternalColor p_icColor)
        {
            m_tbTextItem.BackColor = p_icColor;
        }

        public void setForeColor(InternalColor p_icColor)
        {
            m_tbTextItem.ForeColor = p_icColor;
        }

        /// <summary>
        /// An invalid or empty text is replaced by the type's default text, so there is always a
        /// symbol to draw.
        /// </summary>
        private void updateText(string p_sText)
        {
            string sError;
            // Validation runs before any encoder, so the encoders below only see text within the
            // type's limits and character set.
            if (!IsTextValid(m_bsSettings.m_ctType, p_sText, out sError))
                p_sText = GetDefaultText(m_bsSettings.m_ctType);

            m_tbTextItem.Text = p_sText;
            m_tbTextItem.UpperTextLength = p_sText.Length;
            // For EAN-13, encodeEan13 overwrites DisplayText with the digits it prints.
            m_tbTextItem.DisplayText = p_sText;

            BarcodeResult rcResult = new BarcodeResult();
            switch (m_bsSettings.m_ctType)
            {
                case BarcodeType.Code_128A:
                case BarcodeType.EAN128:
                    // A linear code is a single row of modules at full bar height.
                    rcResult.addRows(new bool[][] { encodeCode128(m_bsSettings.m_ctType, p_sText) }, m_iBarHeight, m_iBarHeight);
                    break;
                case BarcodeType.EAN13:
                    encodeEan13(p_sText, rcResult);
                    break;
                case BarcodeType.PDF417:
                    rcResult.addRows(encodePdf417(p_sText), 3, 3);
                    break;
                case BarcodeType.MicroPDF417:
                    rcResult.addRows(MicroPdf417Encoder.Encode(p_sText), 2, 2);
                    break;
                case BarcodeType.MaxiCode:
                    // MaxiCode is not rows of modules; its encoder draws the symbol into the
                    // result directly.
                    MaxiCodeEncoder.Draw(MaxiCodeEncoder.Encode(p_sText), rcResult);
                    break;
            }

            m_rcCheckSum = rcResult;
            m_tbTextItem.CodeWidth = rcResult.ucMaxBarsWidth;
            // Only 2D settings take a height from the result; linear codes leave CodeHeight null.
            m_tbTextItem.CodeHeight = m_bsSettings.m_bIs2DBarcode ? rcResult.ucMaxBarsHeight : (int?)null;
        }

        /// <summary>
        /// Code 128 in code set A, or GS1-128: FNC1 before each application identifier, whose
        /// parentheses are dropped.
        /// </summary>
        private static bool[] encodeCode128(BarcodeType p_ctType, string p_sText)
        {
            Code128Writer cwWriter = new Code128Writer();
            // The Code 128 writer reads m_cFnc1 as FNC1, so (01)09501101530003 becomes m_cFnc1
            // followed by 0109501101530003. No code set is forced here, so the writer chooses.
            if (p_ctType == BarcodeType.EAN128)
                return cwWriter.encode(Regex.Replace(p_sText, @"\((\d+)\)", m_cFnc1 + "$1"));

            // The hint forces code set A, which is why IsTextValid rejects characters above 95 for
            // Code_128A.
            return cwWriter.encode(p_sText, new Dictionary<EncodeHintType, object> { { EncodeHintType.FORCE_CODE_SET, "A" } });
        }

        /// <summary>
        /// The guard bars keep the full height and the data bars are shorter. The 13 digits are
        /// strings: the first left of the start guard, six over each half of the symbol.
        /// </summary>
        private void encodeEan13(string p_sText, BarcodeResult p_rcResult)
        {
            // A 12-digit text gets its check digit appended; a 13-digit text has already had its
            // check digit verified by IsTextValid.
            string sDigits = p_sText.Length == 12 ? p_sText + calcEan13CheckDigit(p_sText) : p_sText;
            bool[] arrModules = new EAN13Writer().encode(sDigits);
            p_rcResult.addRows(new bool[][] { arrModules }, m_iBarHeight, m_iBarHeight);

            // EAN13Writer returns 95 modules, with the start guard at 0-2, the middle guard at
            // 45-49 and the end guard at 92-94. Bars whose wX lies in those ranges keep height 50,
            // and every data bar is cut to 45, so the guards are longer.
            foreach (BarInfo bi in p_rcResult.m_arlCodeBarsWidth)
                if (!(bi.wX < 3 || (bi.wX >= 45 && bi.wX < 50) || bi.wX >= 92))
                    bi.wHeight = m_iShortBarHeight;

            // With the check digit hidden, only 12 digits are placed and the last slot of the
            // right half stays empty.
            if (!m_tbTextItem.ShowCheckValue)
                sDigits = sDigits.Substring(0, 12);

            // The leading digit has no bars of its own and is printed 6 units left of the first
            // module.
            p_rcResult.m_arlStrings.Add(new BarcodeTextInfo(sDigits.Substring(0, 1), -6f));
            // Each digit is 7 modules wide and its text is centred 3.5 into it. The left half
            // starts after the 3-module start guard and the right half at module 50. Index 1 sits
            // at 3 + 3.5 = 6.5, index 6 at 3 + 35 + 3.5 = 41.5, index 7 at 50 + 3.5 = 53.5 and
            // index 12 at 50 + 35 + 3.5 = 88.5.
            for (int i = 1; i < sDigits.Length; i++)
                p_rcResult.m_arlStrings.Add(new BarcodeTextInfo(sDigits.Substring(i, 1), (i <= 6 ? 3 : 50) + 7 * ((i - 1) % 6) + 3.5f));

            m_tbTextItem.DisplayText = sDigits;
        }

        private static char calcEan13CheckDigit(string p_sDigits)
        {
            int iSum = 0;
            // Weights run 1, 3, 1, 3 from the left over the first 12 digits, so the text needs at
            // least 12 digits. For 400638133393 the sum is 89, giving (10 - 9) % 10 = 1. The outer
            // % 10 turns a sum ending in 0 into 0 rather than 10.
            for (int i = 0; i < 12; i++)
                iSum += (p_sDigits[i] - '0') * (i % 2 == 0 ? 1 : 3);
            return (char)('0' + (10 - iSum % 10) % 10);
        }

        /// <summary>
        /// PDF417 through ZXing.Net, one pixel per module and row. The writer turns a symbol that
        /// is taller than wide on its side; such a matrix starts with a row of bars and is read
        /// back turned.
        /// </summary>
        private static bool[][] encodePdf417(string p_sText)
        {
            // Throws WriterException when the text does not fit the largest symbol, which
            // fitsSymbol relies on.
            ZXing.Common.BitMatrix bmMatrix = new PDF417Writer().encode(p_sText, BarcodeFormat.PDF_417, 0, 0,
                new Dictionary<EncodeHintType, object>
                {
                    { EncodeHintType.MARGIN, 0 },
                    { EncodeHintType.PDF417_ASPECT_RATIO, PDF417AspectRatio.A1 }
                });
            // In an upright matrix, module 8 of the top row is the space after the eight bars that
            // open the start pattern, so a bar there means the symbol was turned.
            bool bTurned = bmMatrix[8, 0];
            int iRows = bTurned ? bmMatrix.Width : bmMatrix.Height;
            int iColumns = bTurned ? bmMatrix.Height : bmMatrix.Width;

            bool[][] arrRows = new bool[iRows][];
            for (int y = 0; y < iRows; y++)
            {
                arrRows[y] = new bool[iColumns];
                // Row y is read from column iRows-1-y. For a matrix 10 wide and 30 high, row 0 of
                // the 10 rows comes from column 9, and each row has 30 modules.
                for (int x = 0; x < iColumns; x++)
                    arrRows[y][x] = bTurned ? bmMatrix[iRows - 1 - y, x] : bmMatrix[x, y];
            }
            return arrRows;
        }

        /// <summary>
        /// Offset of a box inside an image by the alignment, in the units of the sizes passed.
        /// </summary>
        public BoundingBoxOffset CalcBoundingBox(DoubleSize p_dsImage, DoubleSize p_dsBox, Alignment p_aAlignment)
        {
            double dFreeX = p_dsImage.Width - p_dsBox.Width;
            double dFreeY = p_dsImage.Height - p_dsBox.Height;
            // Alignments are taken as numbered row by row from 0 to 8, so % 3 gives the column and
            // / 3 the row, each 0, 1 or 2.
            int iColumn = (int)p_aAlignment % 3;
            int iRow = (int)p_aAlignment / 3;

            // A column or row of 0 gives no offset, 1 gives half the free space and 2 gives all of
            // it. A 200x60 box centred in a 300x100 image sits at 50, 20, and a box larger than
            // the image gets a negative offset.
            return new BoundingBoxOffset((float)(dFreeX * iColumn / 2), (float)(dFreeY * iRow / 2));
        }

        #endregion

        #region Barcode information

        public static string GetDefaultText(BarcodeType p_ctType)
        {
            switch (p_ctType)
            {
                case BarcodeType.EAN13: return "400638133393";
                case BarcodeType.EAN128: return "(01)09501101530003";
                case BarcodeType.PDF417: return "PDF417";
                case BarcodeType.MicroPDF417: return "MicroPDF417";
                case BarcodeType.MaxiCode: return "MaxiCode";
                default: return "CODE 128";
            }
        }

        /// <summary>
        /// Code_128A and EAN128 fall to the default of 80.
        /// </summary>
        public static int GetMaximumTextLength(BarcodeType p_ctType)
        {
            switch (p_ctType)
            {
                case BarcodeType.EAN13: return 13;
                case BarcodeType.PDF417: return 1800;
                case BarcodeType.MicroPDF417: return 366;
                case BarcodeType.MaxiCode: return 138;
                default: return 80;
            }
        }

        /// <summary>
        /// EAN-13 takes 12 digits without or 13 with the check digit. The EAN128 minimum of 5 is
        /// the shortest text the GS1 pattern allows, such as (01)1.
        /// </summary>
        public static int GetMinimumTextLength(BarcodeType p_ctType)
        {
            switch (p_ctType)
            {
                case BarcodeType.EAN13: return 12;
                case BarcodeType.EAN128: return 5;
                default: return 1;
            }
        }

        /// <summary>
        /// Checks the text against the type's length limits and character set, and for the 2D
        /// codes against the largest symbol's capacity. The message says what is wrong.
        /// </summary>
        public static bool IsTextValid(BarcodeType p_ctType, string p_sText, out string p_sErrorMessage)
        {
            p_sErrorMessage = null;
            // Checks run in order and the first failing one sets the message, so a text that is
            // too long is reported for its length before its characters are looked at. Null fails
            // here like empty.
            if (string.IsNullOrEmpty(p_sText))
                p_sErrorMessage = "The text is empty.";
            else if (p_sText.Length < GetMinimumTextLength(p_ctType))
                p_sErrorMessage = string.Format("The text needs at least {0} characters.", GetMinimumTextLength(p_ctType));
            else if (p_sText.Length > GetMaximumTextLength(p_ctType))
                p_sErrorMessage = string.Format("The text may have at most {0} characters.", GetMaximumTextLength(p_ctType));
            else
            {
                switch (p_ctType)
                {
                    case BarcodeType.Code_128A:
                        // The loop does not stop at the first bad character. Any character above
                        // 95, from the backtick on and including all lower case, fails.
                        foreach (char c in p_sText)
                            if (c > 95)
                                p_sErrorMessage = "Code 128 A encodes only ASCII characters 0 to 95: no lower case letters.";
                        break;
                    case BarcodeType.EAN13:
                        // A 12-digit text is accepted without a check digit, which encodeEan13
                        // appends. Only a 13th digit is compared with calcEan13CheckDigit, so
                        // 4006381333931 passes and 4006381333932 fails.
                        if (!Regex.IsMatch(p_sText, "^[0-9]+$"))
                            p_sErrorMessage = "EAN-13 encodes digits only.";
                        else if (p_sText.Length == 13 && p_sText[12] != calcEan13CheckDigit(p_sText))
                            p_sErrorMessage = string.Format("The check digit of the EAN-13 text is wrong: it must be {0}.", calcEan13CheckDigit(p_sText));
                        break;
                    case BarcodeType.EAN128:
                        if (!m_rxGs1.IsMatch(p_sText))
                            p_sErrorMessage = "GS1-128 text is application identifiers in parentheses, each followed by its data, for example (01)09501101530003.";
                        break;
                    default:
                        // PDF417, MicroPDF417 and MaxiCode end here. Every character must fit in
                        // one byte, and only then is the capacity tried, because trying it means
                        // encoding the text.
                        foreach (char c in p_sText)
                            if (c > 255)
                                p_sErrorMessage = "The text holds characters outside ISO-8859-1.";
                        if (p_sErrorMessage == null && !fitsSymbol(p_ctType, p_sText))
                            p_sErrorMessage = "The text does not fit into the largest symbol.";
                        break;
                }
            }
            return p_sErrorMessage == null;
        }

        private static bool fitsSymbol(BarcodeType p_ctType, string p_sText)
        {
            switch (p_ctType)
            {
                case BarcodeType.MicroPDF417:
                    // Capacity is counted in data codewords, not characters, so 250 letters fit a
                    // MicroPDF417 symbol but 252 do not, while 366 digits do.
                    return MicroPdf417Encoder.EncodeData(p_sText).Count <= MicroPdf417Encoder.MaxDataCodewords;
                case BarcodeType.MaxiCode:
                    return MaxiCodeEncoder.EncodeData(p_sText).Count <= MaxiCodeEncoder.MaxDataCodewords;
                default:
                    // PDF417 is tried by a full encode; a WriterException means the text needs
                    // more than the largest symbol holds.
                    try
                    {
                        encodePdf417(p_sText);
                        return true;
                    }
                    catch (WriterException)
                    {
                        return false;
                    }
            }
        }

        #endregion

        #region Serialization

        public void Save(Stream p_sStream, SerializationFormat p_sfFormat)
        {
            m_xsSerializer.Serialize(p_sStream, createSerializationData());
        }

        public void Save(string p_sFileName, SerializationFormat p_sfFormat)
        {
            // FileMode.Create replaces an existing file.
            using (FileStream fsFile = new FileStream(p_sFileName, FileMode.Create))
                Save(fsFile, p_sfFormat);
        }

        public void Save(TextWriter p_twWriter)
        {
            m_xsSerializer.Serialize(p_twWriter, createSerializationData());
        }

        public void Save(XmlWriter p_xwWriter)
        {
            m_xsSerializer.Serialize(p_xwWriter, createSerializationData());
        }

        public void Load(Stream p_sStream, SerializationFormat p_sfFormat)
        {
            loadSerializedData(new XmlTextReader(p_sStream));
        }

        public void Load(string p_sFileName, SerializationFormat p_sfFormat)
        {
            // Opened read-only; a missing file throws FileNotFoundException.
            using (FileStream fsFile = new FileStream(p_sFileName, FileMode.Open, FileAccess.Read))
                Load(fsFile, p_sfFormat);
        }

        public void Load(TextReader p_trReader)
        {
            loadSerializedData(new XmlTextReader(p_trReader));
        }

        public void Load(XmlReader p_xrReader)
        {
            loadSerializedData(p_xrReader);
        }

        /// <summary>
        /// Angle, size and colours come from the control, the rest from the core.
        /// </summary>
        private ZenviRoControlSerializationData createSerializationData()
        {
            ZenviRoControlSerializationData sdData = new ZenviRoControlSerializationData();
            sdData.m_aAdditionalTextAlignment = m_tbTextItem.AdditionalTextAlignment;
            sdData.m_iAngle = m_oParent.Angle;
            // The saved type is m_ctBarcodeType and the saved text is the one updateText has
            // already made valid.
            sdData.m_tbTextItem_sText = m_tbTextItem.Text;
            sdData.m_tbTextItem_iUpperTextLength = m_tbTextItem.UpperTextLength;
            sdData.m_ctBarcodeType = m_ctBarcodeType;
            sdData.m_inSize = m_oParent.ControlSize;
            sdData.m_tbTextItem_BackColor = m_oParent.BackColorAsInternalColor;
            sdData.m_tbTextItem_ForeColor = m_oParent.ForeColorAsInternalColor;
            sdData.m_tbTextItem_bShowText = m_tbTextItem.ShowText;
            return sdData;
        }

        private void loadSerializedData(XmlReader p_xrReader)
        {
            ZenviRoControlSerializationData sdData;
            try
            {
                sdData = (ZenviRoControlSerializationData)m_xsSerializer.Deserialize(p_xrReader);
            }
            catch (InvalidOperationException e)
            {
                // XmlSerializer wraps errors in the XML in InvalidOperationException. They are
                // rethrown as InvalidDataException, with the original as the inner exception.
                throw new InvalidDataException("The data is not barcode settings saved as XML: " + e.Message, e);
            }
            // The core applies none of the loaded values itself; they all go to the control.
            m_oParent.LoadSerializedData(sdData);
        }

        #endregion
    }
}
