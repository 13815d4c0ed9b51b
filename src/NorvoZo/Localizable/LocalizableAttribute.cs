using System;
using System.ComponentModel;

namespace NorvoZo.Localizable
{
    /// <summary>
    /// A description for designers whose text is the resource string named by the key.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    internal class LocalizableAttribute : DescriptionAttribute
    {
        private bool m_bLocalized;

        public LocalizableAttribute(string p_sKey)
            : base(p_sKey)
        {
        }

        public override string Description
        {
            get
            {
                if (!m_bLocalized)
                {
                    m_bLocalized = true;
                    DescriptionValue = NorvoZo.WPF.Barcode.Properties.Resources.ResourceManager.GetString(DescriptionValue) ?? DescriptionValue;
                }
                return base.Description;
            }
        }
    }
}
