using System.ComponentModel;

namespace NorvoZo.Barcode
{
    /// <summary>
    /// The check value settings of the current barcode type, with change notification.
    /// </summary>
    public class BarcodeTypeSettings : INotifyPropertyChanged
    {
        private readonly ZenviRoCore m_core;
        private readonly ControlReference m_crControl;

        public event PropertyChangedEventHandler PropertyChanged;

        public BarcodeTypeSettings(ZenviRoCore p_core, object p_oControl)
        {
            m_core = p_core;
            m_crControl = new ControlReference(p_oControl);
        }

        /// <summary>
        /// Whether the type's text carries a check digit.
        /// </summary>
        public bool HasCheckValue
        {
            get { return m_core.m_tbTextItem.HasCheckValue; }
        }

        /// <summary>
        /// Whether the check digit is shown with the text. Setting it encodes again and redraws the
        /// control.
        /// </summary>
        public bool ShowCheckValue
        {
            get { return m_core.m_tbTextItem.ShowCheckValue; }
            set
            {
                m_core.m_tbTextItem.ShowCheckValue = value;
                m_core.setBarcodeType(m_core.m_tbTextItem.Text);
                m_crControl.UpdateImage();
                notifyClasses("ShowCheckValue");
            }
        }

        public void notifyClasses(string p_sPropertyName)
        {
            PropertyChangedEventHandler pcehHandler = PropertyChanged;
            if (pcehHandler != null)
                pcehHandler(this, new PropertyChangedEventArgs(p_sPropertyName));
        }
    }
}
