/*
 * Tests the parts of the SAML common library that run without a database server: configuration
 * values read through the settings hook, encryption, the private SQL parameter parser reached by
 * reflection, SQL date and string forms, file-name comparers and the MRU cache. One test points a
 * connection at a loopback port where nothing listens and expects the blob write to throw.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Dorneno.FileComparers;
using Dorneno.SAML.Common;
using Xunit;

namespace Backend.Tests.SAMLCommon
{
    // 009: SQL Server cannot be had, so the session store and SqlExec/SqlQuery are not run; the parts
    // that need no server are: settings, the SQL parser and date forms, file comparers, the MRU cache.
    public class SamlCommonTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the settings hook is installed before
        /// every test.
        /// </summary>
        public SamlCommonTests() { SamlSettings.Install(); }

        [Fact] // J41
        public void SettingsConnectionStringsComparerAndCache()
        {
            // Built from the SERVER, DBNAME, USER and PASSWORD settings, with fixed options
            // appended.
            Assert.Equal("data source=127.0.0.1;initial catalog=dorneno_online;persist security info=True;user id=dorneno_web;password=plain-pw;MultipleActiveResultSets=True;App=EntityFramework",
                Configuration.DatabaseConnectionString);
            Assert.Contains("initial catalog=ztc;", Configuration.ZtcDatabaseConnectionString);

            string[] files = { "/js/app.1.10.js", "/js/app.1.2.js", "/js/app-2.0.js", "/js/app.1.9.js" };
            // Compares the version between prefix and extension numerically, so 1.2 < 1.9 < 1.10,
            // and the dash form 2.0 sorts last.
            Array.Sort(files, new SortFilesByVersionNumberPart("/js/app", ".js"));
            Assert.Equal(new[] { "/js/app.1.2.js", "/js/app.1.9.js", "/js/app.1.10.js", "/js/app-2.0.js" }, files);

            // With room for two, reading "a" leaves "b" as least recently used, so adding "c"
            // evicts "b".
            var mru = new System.Collections.MRUQueue(2) { Size = 2 };
            mru.Add("a", "1"); mru.Add("b", "2");
            Assert.True(mru.GetCached("a", out string v) && v == "1");
            mru.Add("c", "3");
            Assert.Equal(new[] { "a", "c" }, mru.Cast<string>().ToArray());
        }

        [Fact]
        public void SettingsDefaultsAndClamps()
        {
            // A stored 6 is raised to 8, "x" is not a number and falls back to 180, and the two
            // unset values give 12 and 24.
            Assert.Equal(8, Configuration.PasswordMinLength);            // 6 is raised to 8
            Assert.Equal(180, Configuration.PasswordExpirationDays);     // not a number
            Assert.Equal(12, Configuration.PasswordResetLinkExpirationHours);
            Assert.Equal(24, Configuration.SessionDataExpiryHours);
            // The third argument selects the prefixed name ZTC.DBNAME; there is no NONE.DBNAME, so
            // the default "-" comes back.
            Assert.Equal("ztc", Configuration.GetSetting("DBNAME", "-", "ZTC"));
            Assert.Equal("-", Configuration.GetSetting("DBNAME", "-", "NONE"));
            Assert.Empty(Configuration.AllowedIPs);
            // Keeps the host's last two labels with a leading dot: a.b.online.example gives
            // .online.example.
            Assert.Equal(".online.example", Configuration.GetCommonDomain("https://a.b.online.example/x"));
        }

        [Fact]
        public void EncryptionRoundTripAndPlainFallback()
        {
            string cipher = Encryption.RijnDaelEncrypt("geheim");
            Assert.Equal("geheim", Encryption.RijndaelDecrypt(cipher, "idp-standin-key"));
            // Decrypting with a different key throws a CryptographicException.
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => Encryption.RijndaelDecrypt(cipher, "other"));
            // A PASSWORD stored as plain text passes through into the connection string unchanged.
            Assert.Contains("password=plain-pw;", Configuration.DatabaseConnectionString);
        }

        private static IDbCommand Parse(string sql)
        {
            // The parser type is not public, so the type and its static ParseParams are found by
            // name; a refused statement comes back as null.
            var parser = typeof(DornenoSqlServerConnection).Assembly.GetType("Dorneno.SAML.Common.DornenoParseSql");
            var args = new object[] { new DornenoSqlServerConnection(), new SqlConnection(), sql };
            return (IDbCommand)parser.GetMethod("ParseParams", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void SqlParserTurnsLiteralsAndDatesIntoParameters()
        {
            var cmd = Parse("SELECT * FROM SESSIONDATA WHERE SESSIONID = 'abc''d' AND LOCKED = '0' AND EXPIRES < @DT20240305140700");
            // The literal 'abc''d' becomes @P1, the @DT token becomes @D1 from its yyyyMMddHHmmss
            // digits, and '0' is left in place.
            Assert.Equal("SELECT * FROM SESSIONDATA WHERE SESSIONID = @P1 AND LOCKED = '0' AND EXPIRES < @D1", cmd.CommandText);
            var p1 = (IDbDataParameter)cmd.Parameters[0];
            Assert.Equal("abc'd", p1.Value);
            Assert.Equal(DbType.AnsiString, p1.DbType);
            Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 0), ((IDbDataParameter)cmd.Parameters[1]).Value);
        }

        /// <summary>
        /// A statement separator, either comment form, an unterminated quote or a date token with
        /// month 13 each make the parser return null.
        /// </summary>
        [Theory]
        [InlineData("DELETE FROM SESSIONDATA; DROP TABLE X")]
        [InlineData("SELECT 1 -- comment")]
        [InlineData("SELECT 1 /* x */")]
        [InlineData("SELECT 'unterminated")]
        [InlineData("SELECT 1 WHERE D < @DT20241399000000")]
        public void SqlParserRefuses(string sql)
        {
            Assert.Null(Parse(sql));
        }

        [Fact]
        public void DateToSqlForms()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // Invariant culture makes the expected strings independent of the machine; the finally
            // block restores the original culture.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var conn = new DornenoSqlServerConnection();
                // A midnight date drops the time part.
                Assert.Equal("CONVERT(datetime, '2024-03-05', 120)", conn.DateToSql(new DateTime(2024, 3, 5)));
                Assert.Equal("CONVERT(datetime, '2024-03-05 14:07:00', 120)", conn.DateToSql(new DateTime(2024, 3, 5, 14, 7, 0)));
                // With the second argument true, DateTime.MinValue becomes NULL.
                Assert.Equal("NULL", conn.DateToSql(DateTime.MinValue, true));
                Assert.Equal("'O''Neil'", conn.SqlEncode("O'Neil"));
                // The Thai culture uses the Buddhist calendar, yet the output must still show
                // 2024, so the formatting ignores the current calendar.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");   // Buddhist year 2567
                Assert.Equal("CONVERT(datetime, '2024-03-05 14:07:00', 120)", conn.DateToSql(new DateTime(2024, 3, 5, 14, 7, 0)));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact] // no SQL Server listens there: the session blob is not written, and the caller hears of it
        public void FailedBlobWriteReachesTheCaller()
        {
            var conn = new DornenoSqlServerConnection();
            // Port 1 on loopback with a 2-second connect timeout, so the connection fails quickly.
            conn.InitDb("data source=127.0.0.1,1;initial catalog=dorneno_online;user id=u;password=p;Connect Timeout=2");
            Assert.ThrowsAny<Exception>(() => conn.UpdateBlobColumn("SESSIONDATA", "SESSIONID,APPLICATIONNAME", "s1,/app", new byte[] { 1 }, "sessionitems", string.Empty));
        }

        [Fact]
        public void VersionComparerKnowsMinifiedAndNonVersionFiles()
        {
            var cmp = new SortFilesByVersionNumberPart("/js/app*", ".js");
            string[] files = { "/js/app.1.2.js", "/js/app.1.10.min.js", "/js/app.1.10.js" };
            Array.Sort(files, cmp);
            // Both 1.10 files outrank 1.2, and the flag chooses between the plain and the minified
            // one, giving indexes 1 and 2 in the sorted array.
            Assert.Equal(1, cmp.HighestVersionIndex(files, false));
            Assert.Equal(2, cmp.HighestVersionIndex(files, true));
            Assert.False(cmp.IsVersionFile("/js/app.beta.js"));
            Assert.True(cmp.IsMinifiedVersion("/js/app-3.0-min.js"));
        }

        [Fact]
        public void NumericNameAndExtensionOrder()
        {
            string[] names = { "img_10.jpg", "IMG_2.jpg", "img_1.jpg" };
            // The number in the name is compared as a number (1 < 2 < 10), and the case of the
            // prefix does not matter.
            Array.Sort(names, new SortFilesByNumericName());
            Assert.Equal(new[] { "img_1.jpg", "IMG_2.jpg", "img_10.jpg" }, names);
            string[] parts = { "x.010", "x.2", "x.001" };
            // Extensions are compared as numbers with leading zeros ignored: 001 < 2 < 010.
            Array.Sort(parts, new SortFilesByNumericExtension());
            Assert.Equal(new[] { "x.001", "x.2", "x.010" }, parts);
        }

        [Fact]
        public void MruEvictionAndRemoval()
        {
            var mru = new System.Collections.MRUQueue(5);   // the limit stays 20 until Size is set
            for (int i = 0; i < 6; i++) mru.Add("k" + i, "v" + i);
            // All six entries are still there, because the constructor argument does not set the
            // limit.
            Assert.Equal(6, mru.Count);
            mru.Add("k0", "new");                           // re-adding moves k0 to the newest end
            mru.Size = 3;                                   // the oldest fall out at once
            // The order after re-adding is k1 to k5 then k0, so shrinking to 3 keeps k4, k5 and
            // k0.
            Assert.Equal(new[] { "k4", "k5", "k0" }, mru.Cast<string>().ToArray());
            mru.Size = 5;
            mru.Add("k4" + System.Collections.MRUQueue.TimestampPostfix, "ts");
            Assert.True(mru.RemoveByKey("k4"));             // takes its timestamp key along
            Assert.Equal(new[] { "k5", "k0" }, mru.Cast<string>().ToArray());
            Assert.False(mru.GetCached("k1", out string _));
            // No successful GetCached was made on this queue, and a miss does not count as a hit,
            // so the hit count is still 0.
            Assert.Equal(0UL, mru.HitCount);
        }
    }
}
