using System.Collections.Generic;
using AlmeTix;
using Xunit;

namespace Backend.Tests.AlmeTix
{
    // slapd on 127.0.0.1:389 with examples/data/ldaplogin/directory.ldif (.ci/services/slapd.sh).
    public class LdapAuthTests
    {
        /// <summary>
        /// The defaults give a working setup (NovellServer "1", local server, uid filter), so each
        /// test passes by name only the one setting it changes, such as format: "" or novell: "0".
        /// </summary>
        private static DornenoLDAPAuth Plugin(string novell = "1", string server = "LDAP://127.0.0.1", string format = "(uid={0})")
        {
            var auth = new DornenoLDAPAuth();
            auth.SetDornenoSettings(new Dictionary<string, string>
            {
                ["LDAPAuthServer"] = server, ["LDAPUserPath"] = "uid", ["LDAPUserFormat"] = format, ["NovellServer"] = novell,
            });
            return auth;
        }

        [Fact] // J38
        public void LoginAndDirectoryMembership()
        {
            var auth = Plugin();
            Assert.True(auth.Login("alice", "alice-secret", "", false));
            // Membership is asked as host/base DN; an unknown uid answers false rather than
            // throwing.
            Assert.True(auth.IsMemberOfActiveDirectory("alice", "127.0.0.1/dc=dorneno,dc=test"));
            Assert.False(auth.IsMemberOfActiveDirectory("nobody", "127.0.0.1/dc=dorneno,dc=test"));
            Assert.True(Plugin(format: "").Login("alice", "alice-secret", "", false));   // searched under LDAPUserPath
        }

        [Fact]
        public void WrongPasswordAndUnknownUserAreRefused()
        {
            var auth = Plugin();
            Assert.False(auth.Login("alice", "wrong", "", false));
            // ErrorText is LdapException.LdapErrorMessage: slapd sends no diagnostic text with "invalid credentials"
            Assert.Null(auth.ErrorText);
            // No entry found: the formatted filter itself is used as bind DN.
            Assert.False(auth.Login("nobody", "x", "", false));
            // ErrorText is overwritten by each Login, so it only ever describes the last attempt.
            Assert.Equal("invalid DN", auth.ErrorText);
        }

        [Fact]
        public void SettingsAreCheckedBeforeTheServer()
        {
            var auth = Plugin();
            // Both refusals carry the plugin's own "Dorneno:" text instead of an LDAP message,
            // which shows they are decided from the password and settings before any bind.
            Assert.False(auth.Login("alice", "", "", false));
            Assert.Equal("Dorneno: Empty password, access denied", auth.ErrorText);
            auth = Plugin(server: "");
            Assert.False(auth.Login("alice", "alice-secret", "", false));
            Assert.Equal("Dorneno: LDAPAuthServer not configured", auth.ErrorText);
        }

        [Fact]
        public void DirectoryServicesLoginPathFailsOnMono()
        {
            var auth = Plugin(novell: "0", server: "LDAP://127.0.0.1/dc=dorneno,dc=test");
            // NovellServer "0" with a base DN in the URL goes through DirectoryEntry; its
            // exception message lands in ErrorText and Login returns false instead of throwing.
            Assert.False(auth.Login("alice", "alice-secret", "", false));
            Assert.Equal("The method or operation is not implemented.", auth.ErrorText); // DirectoryEntry.NativeObject
        }
    }
}
