using System;
using System.ComponentModel;

namespace NorvoZo.Barcode
{
    public enum LicenseLevel
    {
        CODEBASE,
        RDCOM
    }

    /// <summary>
    /// A component that answers for its own licence: its product key, its serial number, and the
    /// level that a serial number gives.
    /// </summary>
    public interface ILicensedComponent
    {
        string GetProductKey();
        string GetSerialNumber();
        LicenseLevel GetLicenseLevel(string serialNumber);
    }

    public interface IComponentLicense
    {
        LicenseLevel GetLicenseLevel();
    }

    /// <summary>
    /// Asks the component for its serial number and for the level of that serial number, and
    /// grants a licence of that level.
    /// </summary>
    public class ComponentLicenseProvider : LicenseProvider
    {
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            ILicensedComponent lcComponent = (ILicensedComponent)instance;
            return new ComponentLicense(lcComponent.GetProductKey(), lcComponent.GetLicenseLevel(lcComponent.GetSerialNumber()));
        }

        private class ComponentLicense : License, IComponentLicense
        {
            private readonly string m_sKey;
            private readonly LicenseLevel m_llLevel;

            public ComponentLicense(string p_sKey, LicenseLevel p_llLevel)
            {
                m_sKey = p_sKey;
                m_llLevel = p_llLevel;
            }

            public override string LicenseKey
            {
                get { return m_sKey; }
            }

            public LicenseLevel GetLicenseLevel()
            {
                return m_llLevel;
            }

            public override void Dispose()
            {
            }
        }
    }
}
