/*
 * Checks that AppLifeSign.IsValidLicense returns false for an empty licence string with a past
 * demo end date, and for an arbitrary string. The static licence string is cleared again
 * afterwards.
 */
using System;
using Xunit;

namespace ARAS.TioTestTool
{
    public class LicenceTests
    {
        [Fact]
        public void NoValidLicenceWithoutOneOrAfterTheDemo()
        {
            try
            {
                AppLifeSign.LicenseString = "";
                AppLifeSign.DemoEndDate = new DateTime(2022, 12, 31);
                Assert.False(AppLifeSign.IsValidLicense());

                AppLifeSign.LicenseString = "geen licentie";
                Assert.False(AppLifeSign.IsValidLicense());
            }
            finally
            {
                // LicenseString is static, so it is reset here for later tests.
                AppLifeSign.LicenseString = "";
            }
        }
    }
}
