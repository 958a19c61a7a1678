namespace Dorneno.SAML.Common
{
    /// <summary>
    /// The SMTP settings of the site (Configuration.SMTP). Only its creation is called.
    /// </summary>
    public class SmtpConfig
    {
        public SmtpConfig()
        {
        }
    }
}
