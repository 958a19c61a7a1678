using System;
using System.Collections.Generic;
using Dorneno.SAML.Common;

namespace Backend.Tests.SAMLCommon
{
    // The site settings the SAML tests use, through Configuration.GetSettingFunc (the same hook for
    // every test, as Configuration caches some values for the process).
    public static class SamlSettings
    {
        public static readonly Dictionary<string, string> Values = new Dictionary<string, string>
        {
            { "SERVER", "127.0.0.1" }, { "DBNAME", "dorneno_online" },
            // "dorneno_web" encrypted with the SERVER value as key
            { "USER", "fJzw7olatbujYeT2HLJlaBF3tlyBSPSwYvMnTaWPM24=" }, { "PASSWORD", "plain-pw" },
            { "ZTC.DBNAME", "ztc" }, { "PasswordMinLength", "6" }, { "PasswordExpirationDays", "x" },
            { "DataServiceUri", "http://127.0.0.1:5042/IdentityDataService.svc" }, { "RIJNDAELKEY", "idp-standin-key" },
        };

        public static void Install()
        {
            // "" (not null) for the others: their defaults apply, and the test host's config is not read
            Configuration.GetSettingFunc = name => Values.TryGetValue(name, out string v) ? v : "";
        }
    }
}
