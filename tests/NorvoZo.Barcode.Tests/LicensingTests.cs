/*
 * Checks that LicenseManager.Validate, through ComponentLicenseProvider, yields a licence whose
 * level comes from the component's own serial number.
 */
using System.ComponentModel;
using NorvoZo.Barcode;
using Xunit;

namespace NorvoZo.Barcode.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// Answers for its licence as the control does, with the serial number in its code.
        /// </summary>
        [LicenseProvider(typeof(ComponentLicenseProvider))]
        private class TrialComponent : ILicensedComponent
        {
            public string GetProductKey() { return "product"; }
            public string GetSerialNumber() { return "serial"; }
            /// <summary>
            /// Only the serial this component reports maps to CODEBASE, so the assertion passes
            /// only if the level was asked for with that serial.
            /// </summary>
            public LicenseLevel GetLicenseLevel(string serialNumber) { return serialNumber == "serial" ? LicenseLevel.CODEBASE : LicenseLevel.RDCOM; }
        }

        [Fact]
        public void TheSerialNumberInTheCodeGivesTheTrialLevel()
        {
            IComponentLicense license = (IComponentLicense)LicenseManager.Validate(typeof(TrialComponent), new TrialComponent());
            Assert.Equal(LicenseLevel.CODEBASE, license.GetLicenseLevel());
        }
    }
}
