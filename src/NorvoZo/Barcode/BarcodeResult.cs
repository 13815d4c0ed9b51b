using System.Collections.Generic;

namespace NorvoZo.Barcode
{
    /// <summary>
    /// The text and its presentation, as the control reads and sets them.
    /// </summary>
    public class TextItem
    {
        public string Text;
        public int UpperTextLength;
        public bool ShowText = true;
        public string DisplayText = "";
        public string AdditionalText = "";
        public Alignment AdditionalTextAlignment = Alignment.MiddleCenter;
        public TextAlignment TextAlignment = TextAlignment.Bottom;
        public InternalColor BackColor = new InternalColor();
        public InternalColor ForeColor = new InternalColor();
        public bool HasCheckValue;
        public bool ShowCheckValue;
        /// <summary>Modules across, without the quiet zones.</summary>
        public int CodeWidth;
        /// <summary>Modules down for the 2D codes; null for the linear ones.</summary>
        public int? CodeHeight;
    }

    /// <summary>
    /// Quiet zone on each side, in modules.
    /// </summary>
    public class QuietZone
    {
        public int ucBarsLeft;
        public int ucBarsRight;
        public int ucBarsTop;
        public int ucBarsBottom;

        public QuietZone(int p_iLeft, int p_iRight, int p_iTop, int p_iBottom)
        {
            ucBarsLeft = p_iLeft;
            ucBarsRight = p_iRight;
            ucBarsTop = p_iTop;
            ucBarsBottom = p_iBottom;
        }
    }

    /// <summary>
    /// What does not change with the text: the type, whether it is two-dimensional, its quiet zone.
    /// </summary>
    public class BarcodeSettings
    {
        public BarcodeType m_ctType;
        public bool m_bIs2DBarcode;
        public QuietZone m_qzQuietZone;

        public BarcodeSettings(BarcodeType p_ctType)
        {
            m_ctType = p_ctType;
            switch (p_ctType)
            {
                case BarcodeType.EAN13:
                    m_qzQuietZone = new QuietZone(11, 7, 0, 0); break;
                case BarcodeType.PDF417:
                    m_qzQuietZone = new QuietZone(2, 2, 2, 2); break;
                case BarcodeType.MicroPDF417:
                case BarcodeType.MaxiCode:
                    m_qzQuietZone = new QuietZone(1, 1, 1, 1); break;
                default:
                    m_qzQuietZone = new QuietZone(10, 10, 0, 0); break;
            }
            m_bIs2DBarcode = p_ctType == BarcodeType.PDF417 || p_ctType == BarcodeType.MicroPDF417 || p_ctType == BarcodeType.MaxiCode;
        }
    }

    /// <summary>
    /// A dark bar or module run. Linear codes: x and width in modules, height in height units.
    /// Stacked codes: all four in modules.
    /// </summary>
    public class BarInfo
    {
        public int wX;
        public int wY;
        public int wWidth;
        public int wHeight;

        public BarInfo(int p_iX, int p_iY, int p_iWidth, int p_iHeight)
        {
            wX = p_iX;
            wY = p_iY;
            wWidth = p_iWidth;
            wHeight = p_iHeight;
        }
    }

    /// <summary>
    /// A human-readable string centred at wPosition.wX, in modules from the first bar.
    /// </summary>
    public class BarcodeTextInfo
    {
        public string sString;
        public BoundingBoxOffset wPosition;

        public BarcodeTextInfo(string p_sString, float p_fX)
        {
            sString = p_sString;
            wPosition = new BoundingBoxOffset(p_fX, 0);
        }
    }

    /// <summary>
    /// A MaxiCode finder ring: the ellipse bounds and the pen width, in modules.
    /// </summary>
    public class FIMData
    {
        public DoubleRect dRect;
        public int iWidth;

        public FIMData(DoubleRect p_dRect, int p_iWidth)
        {
            dRect = p_dRect;
            iWidth = p_iWidth;
        }
    }

    /// <summary>
    /// A closed polygon to fill, corners in modules: one dark MaxiCode hexagon.
    /// </summary>
    public class FimDataLineContainer
    {
        public DoublePoint[] arrPoints;

        public FimDataLineContainer(DoublePoint[] p_arrPoints)
        {
            arrPoints = p_arrPoints;
        }
    }

    /// <summary>
    /// The encoded symbol: its size in modules and the shapes that draw it.
    /// </summary>
    public class BarcodeResult
    {
        public int ucMaxBarsWidth;
        public int ucMaxBarsHeight;
        public List<BarInfo> m_arlCodeBarsWidth = new List<BarInfo>();
        public List<BarcodeTextInfo> m_arlStrings = new List<BarcodeTextInfo>();
        public List<FIMData> m_arlFIMData = new List<FIMData>();
        public List<FimDataLineContainer> m_arlLinesArcsFIM = new List<FimDataLineContainer>();

        /// <summary>
        /// Adds the dark runs of each module row, each row p_iRowHeight modules high.
        /// </summary>
        internal void addRows(bool[][] p_arrRows, int p_iRowHeight, int p_iBarHeight)
        {
            for (int y = 0; y < p_arrRows.Length; y++)
            {
                bool[] arrRow = p_arrRows[y];
                for (int x = 0; x < arrRow.Length; x++)
                {
                    if (!arrRow[x])
                        continue;
                    int iStart = x;
                    while (x + 1 < arrRow.Length && arrRow[x + 1])
                        x++;
                    m_arlCodeBarsWidth.Add(new BarInfo(iStart, y * p_iRowHeight, x - iStart + 1, p_iBarHeight));
                }
                ucMaxBarsWidth = arrRow.Length;
            }
            ucMaxBarsHeight = p_arrRows.Length * p_iRowHeight;
        }
    }
}
