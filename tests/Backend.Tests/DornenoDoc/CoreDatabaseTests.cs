/*
 * Checks settings read from GLOBAL_VAR, the SQL literals DataConn builds, how connection failures
 * differ from SQL errors, and an App built from a settings collection with encrypted credentials.
 * Each test builds its own App from the ini file or from its own settings. Tests that write rows
 * or files remove them in finally blocks.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Xunit;

namespace Backend.Tests.DornenoDoc
{
    // App, DataConn and Config against the test database of .ci/services/mariadb.sh
    // (DornenoAdmin.ini beside the tests comes from 034_DornenoDoc/Database).
    public class CoreDatabaseTests
    {
        private static App NewApp() { return new App(App.GetDornenoAdminIniPath()); }

        [Fact]
        public void SettingIsReadBackFromGlobalVar()
        {
            App app = NewApp();
            Assert.True(app.DataConn.ValidConnection(), app.DataConn.DatabaseConnectionErrorMessage);
            // A unique name keeps runs from reading each other's settings.
            string name = "T_" + DornenoGlobal.DornenoGetUID().Substring(0, 12);
            Assert.Equal(1, ParamSql.Exec(app, "INSERT INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES (@p0, '42')", name));
            try
            {
                // A new App reads the stored value; a name that is not stored gives the default
                // passed in.
                Assert.Equal("42", NewApp().Config.GetGlobalVar(name, "0"));
                Assert.Equal("7", app.Config.GetGlobalVar(name + "X", "7"));
            }
            finally
            {
                ParamSql.Exec(app, "DELETE FROM GLOBAL_VAR WHERE SESSION_VARIABLE = @p0", name);
            }
        }

        [Fact] // the literals that the parts join into their SQL: quotes doubled, backslashes escaped as MariaDB reads them
        public void QuoteBackslashAndDateAreEncoded()
        {
            DataConn dc = NewApp().DataConn;
            DateTime when = new DateTime(2023, 12, 31, 23, 59, 58);
            // Worked example: O'Brien \ 'x' -- becomes 'O''Brien \\ ''x'' --', with each quote
            // doubled, the backslash doubled and the whole value wrapped in single quotes.
            Assert.Equal("'O''Brien \\\\ ''x'' --'", dc.SqlEncode("O'Brien \\ 'x' --"));
            // true gives date and time, false gives the date only.
            Assert.Equal("'2023-12-31 23:59:58'", dc.DateToSql(when, true));
            Assert.Equal("'2023-12-31'", dc.DateToSql(when, false));
            // TimestampString and TimestampToDate round-trip a value to the second.
            Assert.Equal(when, DornenoGlobal.TimestampToDate(DornenoGlobal.TimestampString(when)));
        }

        [Fact]
        public void BadConnectionIsReported()
        {
            string ini = Path.Combine(Path.GetTempPath(), "dorneno-bad-" + Guid.NewGuid().ToString("N") + ".ini");
            // A single section [Bad] with a wrong password.
            File.WriteAllText(ini, "[Bad]\nCONNECT=Driver={MySQL ODBC 8.0 Driver};Server=127.0.0.1;Port=3306;Database=dorneno_test;Uid=dorneno;Pwd=wrong\n");
            try
            {
                App app = new App(ini, "Bad");
                Assert.True(app.DataConn.DatabaseConnectionError);
                Assert.Contains("dorneno", app.DataConn.DatabaseConnectionErrorMessage);
                Assert.False(app.DataConn.ValidConnection());
                // A failing connection makes SqlExec return -1 and set ConnectionProblem.
                Assert.Equal(-1, app.DataConn.SqlExec("DELETE FROM GLOBAL_VAR WHERE 1 = 0"));
                Assert.True(app.DataConn.ConnectionProblem);
                // A section missing from the ini file is named in the error message.
                Assert.Contains("[Other]", new App(ini, "Other").DataConn.DatabaseConnectionErrorMessage);
            }
            finally
            {
                File.Delete(ini);
            }
        }

        [Fact]
        public void SqlErrorIsNoConnectionProblem()
        {
            DataConn dc = NewApp().DataConn;
            // SqlExec also returns -1 here, but a failing statement on a working connection leaves
            // ConnectionProblem false.
            Assert.Equal(-1, dc.SqlExec("UPDATE NO_SUCH_TABLE SET X = 1"));
            Assert.False(dc.ConnectionProblem);
            Assert.True(dc.ColumnExists("SESSION_VALUE", "GLOBAL_VAR", "SESSION_VARIABLE"));
            Assert.False(dc.ColumnExists("NO_SUCH_COLUMN", "GLOBAL_VAR", "SESSION_VARIABLE"));
        }

        [Fact]
        public void AppFromSettingsDecryptsItsCredentials()
        {
            // The key is read from the environment; Encrypt derives its AES key from the same
            // string.
            Environment.SetEnvironmentVariable("DORNENO_CRYPT_KEY", "test-key");
            NameValueCollection settings = new NameValueCollection
            {
                { "DBTYPE", "MYSQL" }, { "SERVER", "127.0.0.1" }, { "DBNAME", "dorneno_test" },
                { "USER", "%UID%" }, { "PASSWORD", "%PWD%" }, { "CONNECTUID", Encrypt("dorneno") }, { "CONNECTPWD", Encrypt("dorneno") }
            };
            Assert.True(new App(settings).DataConn.ValidConnection());
        }

        // the inverse of DornenoGlobal.DornenoDecrypt: base64(IV + AES-CBC), key SHA-256 of the setting
        private static string Encrypt(string plain)
        {
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            {
                // The AES key is the 32-byte SHA-256 of the key string, which selects AES-256;
                // Aes.Create defaults to CBC with PKCS7 padding.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes("test-key"));
                aes.GenerateIV();
                byte[] data = Encoding.UTF8.GetBytes(plain);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                // The layout is a 16-byte IV followed by the ciphertext. Worked example: "dorneno"
                // is 7 bytes, padded to 16, giving 32 bytes and 44 base64 characters.
                byte[] all = new byte[16 + cipher.Length];
                aes.IV.CopyTo(all, 0);
                cipher.CopyTo(all, 16);
                return Convert.ToBase64String(all);
            }
        }
    }
}
