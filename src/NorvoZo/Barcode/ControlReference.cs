using System.Reflection;

namespace NorvoZo.Barcode
{
    /// <summary>
    /// Reaches the control's members by name, so the engine needs no reference to the control's
    /// assembly. The control keeps these members internal and excluded from obfuscation.
    /// </summary>
    public class ControlReference
    {
        private const BindingFlags m_bfMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly object m_oControl;

        public ControlReference(object p_oControl)
        {
            m_oControl = p_oControl;
        }

        public int Angle
        {
            get { return (int)getProperty("Angle"); }
        }

        public BarcodeSize ControlSize
        {
            get { return (BarcodeSize)getProperty("ControlSize"); }
        }

        public InternalColor BackColorAsInternalColor
        {
            get { return (InternalColor)getProperty("BackColorAsInternalColor"); }
        }

        public InternalColor ForeColorAsInternalColor
        {
            get { return (InternalColor)getProperty("ForeColorAsInternalColor"); }
        }

        public void LoadSerializedData(ZenviRoControlSerializationData p_sdData)
        {
            m_oControl.GetType().GetMethod("LoadSerializedData", m_bfMembers).Invoke(m_oControl, new object[] { p_sdData });
        }

        public void UpdateImage()
        {
            m_oControl.GetType().GetMethod("UpdateImage", m_bfMembers).Invoke(m_oControl, null);
        }

        private object getProperty(string p_sName)
        {
            return m_oControl.GetType().GetProperty(p_sName, m_bfMembers).GetValue(m_oControl, null);
        }
    }

    /// <summary>
    /// The control's settings as they are saved: the fields that LoadSerializedData reads.
    /// </summary>
    public class ZenviRoControlSerializationData
    {
        public Alignment m_aAdditionalTextAlignment;
        public int m_iAngle;
        public string m_tbTextItem_sText;
        public int m_tbTextItem_iUpperTextLength;
        public BarcodeType m_ctBarcodeType;
        public BarcodeSize m_inSize;
        public InternalColor m_tbTextItem_BackColor;
        public InternalColor m_tbTextItem_ForeColor;
        public bool m_tbTextItem_bShowText;
    }
}
