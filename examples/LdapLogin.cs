using System;
using System.Collections.Generic;
using AlmeTix;

namespace Examples
{
    // J38: does the Dorneno host's part with the LDAP login plug-in: hand it the LDAP settings, log
    // in, ask for directory membership. Against slapd on 127.0.0.1 (.ci/services/slapd.sh; the
    // directory is examples/data/ldaplogin/directory.ldif, loaded by load.sh beside it).
    // Args: [server=LDAP://127.0.0.1] [baseDn=dc=dorneno,dc=test]
    public static class LdapLogin
    {
        public static void Run(string[] args)
        {
            string server = args.Length > 0 ? args[0] : "LDAP://127.0.0.1";
            string baseDn = args.Length > 1 ? args[1] : "dc=dorneno,dc=test";
            var settings = new Dictionary<string, string>
            {
                ["LDAPAuthServer"] = server,
                ["LDAPUserPath"] = "uid",
                ["LDAPUserFormat"] = "(uid={0})",
                ["NovellServer"] = "1",
            };
            var auth = new DornenoLDAPAuth();
            auth.SetDornenoSettings(settings);

            Login(auth, "alice", "alice-secret");
            Login(auth, "alice", "wrong-password");
            Login(auth, "nobody", "whatever");
            Login(auth, "alice", "");

            // The domain names the directory: LDAP://<domain> is searched for (&(ObjectClass=person)(uid=<user>)).
            string domain = server.Substring(server.IndexOf("//") + 2) + "/" + baseDn;
            foreach (var user in new[] { "alice", "bob", "nobody" })
            {
                bool member = auth.IsMemberOfActiveDirectory(user, domain);
                Console.WriteLine($"IsMemberOfActiveDirectory({user}, {domain}) = {member}");
            }

            // The System.DirectoryServices login path (NovellServer not "1"): Mono lacks DirectoryEntry.NativeObject.
            settings["NovellServer"] = "0";
            settings["LDAPAuthServer"] = server + "/" + baseDn;
            Login(auth, "alice", "alice-secret", "");
        }

        private static void Login(DornenoLDAPAuth auth, string user, string password, string domain = null)
        {
            bool ok = auth.Login(user, password, domain, false);
            Console.WriteLine($"Login({user}, {(password.Length == 0 ? "<empty>" : "***")}) = {ok}" + (ok ? "" : "  ErrorText: " + (auth.ErrorText == null ? "null" : $"\"{auth.ErrorText}\"")));
        }
    }
}
