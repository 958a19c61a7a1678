using Dorneno.DornenoApp;
using Dorneno.Outsourcing.Licensing;
using Xunit;

namespace Backend.Tests.OutsourcingLicensing
{
    public class LicenseCheckerTests
    {
        [Fact] // J11
        public void EveryLicenceCheckRefusesOverAValidConnection()
        {
            // section DEFAULT: the App is built by reflection from DornenoAdmin.ini (the test database)
            Assert.False(LicenseChecker.IsValidLicense("XMLI", "", "", "", "DEFAULT"));
            Assert.False(LicenseChecker.IsValidLicense("XMLI", "T_REFUSED", "Refused module", "1.0", "DEFAULT"));
            Assert.Equal("", LicenseChecker.GetModules());

            // the connection was valid: the version is written when asked directly, not after a refusal
            LicenseChecker.WriteProductVersion("T_WRITTEN", "Test module", "1.2.3");
            DataConn dc = new App(App.GetDornenoAdminIniPath()).DataConn;
            Assert.Equal("1.2.3", dc.SqlFirstString("SELECT LINK_VERSION FROM LINKS WHERE LINK_ID = 'T_WRITTEN'"));
            Assert.Equal("", dc.SqlFirstString("SELECT LINK_VERSION FROM LINKS WHERE LINK_ID = 'T_REFUSED'"));
            dc.SqlExec("DELETE FROM LINKS WHERE LINK_ID = 'T_WRITTEN'");
        }
    }
}
