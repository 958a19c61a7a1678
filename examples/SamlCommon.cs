/*
 * Exercises the common SAML library with the data under data/samlcommon. It points Configuration's
 * setting lookup at a site config file and prints the settings, connection strings and policy
 * values that result. It sorts script files by version, and temporary files by date, name number
 * and extension, with the library's comparers, then shows the MRU cache dropping its least
 * recently used entry. The sorting part writes its own files with set names and times, so the
 * resulting order can be checked by eye.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Dorneno.FileComparers;
using Dorneno.SAML.Common;

namespace Examples
{
    // J41 (009_Dorneno): the settings of a site (from its app.config, through Configuration.GetSettingFunc),
    // the connection strings, the policy values, sorting files by version / date / number, and the MRU cache.
    // mono examples/bin/Debug/Examples.exe SamlCommon [scripts folder]
    public static class SamlCommon
    {
        public static void Run(string[] args)
        {
            string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "samlcommon");

            // settings: the site's own config file, consulted before the program's appSettings
            System.Configuration.Configuration cfg = Configuration.ReadConfigFile(Path.Combine(dataDir, "app.config"));
            // Every setting read below goes through this lambda; ?. turns a key absent from the
            // site file into null rather than an exception.
            Configuration.GetSettingFunc = name => cfg.AppSettings.Settings[name]?.Value;
            Console.WriteLine("== settings");
            Console.WriteLine("DBNAME                  = " + Configuration.GetSetting("DBNAME", "(none)"));
            // The same name asked for with the ZTC qualifier, printed as ZTC.DBNAME.
            Console.WriteLine("ZTC.DBNAME              = " + Configuration.GetSetting("DBNAME", "(none)", "ZTC"));
            Console.WriteLine("MISSING                 = " + Configuration.GetSetting("MISSING", "(default)"));
            Console.WriteLine("Database                = " + Configuration.DatabaseConnectionString);
            Console.WriteLine("Membership              = " + Configuration.MembershipDatabaseConnectionString);
            Console.WriteLine("Ztc                     = " + Configuration.ZtcDatabaseConnectionString);
            Console.WriteLine("ZtcMembership           = " + Configuration.ZtcMembershipDatabaseConnectionString);
            Console.WriteLine("Entity (Model.edmx)     = " + Configuration.EntityDatabaseConnectionString("Model.edmx"));
            // The notes in parentheses give the raw value in the site file, so each printed
            // property can be compared with what was set.
            Console.WriteLine("PasswordMinLength       = " + Configuration.PasswordMinLength + " (setting 6)");
            Console.WriteLine("PasswordExpirationDays  = " + Configuration.PasswordExpirationDays + " (setting -5)");
            Console.WriteLine("PasswordResetLinkHours  = " + Configuration.PasswordResetLinkExpirationHours);
            Console.WriteLine("PasswordSpecialChars    = " + Configuration.PasswordSpecialChars);
            Console.WriteLine("SessionDataExpiryHours  = " + Configuration.SessionDataExpiryHours + " (setting 0)");
            Console.WriteLine("UserCoolDownAttempts    = " + Configuration.UserCoolDownAttempts + ", CoolDownPeriodSeconds = " + Configuration.CoolDownPeriodSeconds);
            Console.WriteLine("AllowedHostNames        = " + string.Join(", ", Configuration.AllowedHostNames));
            // Indexing [0] needs at least one disallowed domain; an empty array would throw here.
            Console.WriteLine("DisallowedEmailDomains  = " + Configuration.DisallowedEmailDomains.Length + " domains, first " + Configuration.DisallowedEmailDomains[0]);
            Console.WriteLine("DataServiceUri          = " + Configuration.DataServiceUri);
            Console.WriteLine("LogErrors / Profiling   = " + Configuration.LogErrors + " / " + Configuration.Profiling);
            Console.WriteLine("RunningInAzure / IsIIS  = " + Configuration.RunningInAzure + " / " + Configuration.IsIIS);
            Console.WriteLine("NLTimeZone              = " + Configuration.NLTimeZone.Id);
            Console.WriteLine("GetCommonDomain         = " + Configuration.GetCommonDomain("https://voorbeeld.online.example/page"));

            // sort script files by the version in their names
            Console.WriteLine("== SortFilesByVersionNumberPart");
            string scripts = args.Length > 0 ? args[0] : Path.Combine(dataDir, "scripts");
            string[] files = Directory.GetFiles(scripts);
            // The comparer gets the scripts/app base path and the .js extension; the same instance
            // then answers the version-file and minified questions.
            var byVersion = new SortFilesByVersionNumberPart(Path.Combine(scripts, "app"), ".js");
            Array.Sort(files, byVersion);
            foreach (string f in files)
            {
                Console.WriteLine("  {0,-18} version file: {1,-5} minified: {2}", Path.GetFileName(f), byVersion.IsVersionFile(f), byVersion.IsMinifiedVersion(f));
            }
            // The next line treats a negative index as no match and prints "-"; any other value
            // indexes the already sorted array.
            int iHighest = byVersion.HighestVersionIndex(files, false), iHighestMin = byVersion.HighestVersionIndex(files, true);
            Console.WriteLine("  highest: " + (iHighest < 0 ? "-" : Path.GetFileName(files[iHighest])) + ", highest minified: " + (iHighestMin < 0 ? "-" : Path.GetFileName(files[iHighestMin])));

            // sort files by date, by the number in the name and by a numeric extension
            string dir = Path.Combine(Path.GetTempPath(), "samlcommon-example");
            Directory.CreateDirectory(dir);
            // The names pick out the orders: 10 against 2 tells numeric from text order, Report_1
            // adds a capital, and 010, 2 and 001 test numeric extensions.
            string[] names = { "report_10.txt", "report_2.txt", "Report_1.txt", "backup.010", "backup.2", "backup.001" };
            for (int i = 0; i < names.Length; i++)
            {
                string p = Path.Combine(dir, names[i]);
                File.WriteAllText(p, names[i]);
                // Each file is 5 hours older than the one before it: index 0 gets the base time
                // and index 5 is 25 hours earlier, so ascending date order lists the array
                // backwards.
                File.SetLastWriteTime(p, new DateTime(2024, 3, 1, 12, 0, 0).AddHours(-i * 5));
            }
            Print("SortFilesByAscendingDate", dir, "*", new SortFilesByAscendingDate(), p => File.GetLastWriteTime(p).ToString("yyyy-MM-dd HH:mm"));
            Print("SortFilesByNumericName", dir, "*.txt", new SortFilesByNumericName(), null);
            Print("SortFilesByNumericExtension", dir, "backup.*", new SortFilesByNumericExtension(), null);

            // MRU cache: the least recently used entry falls out
            Console.WriteLine("== MRUQueue (Size 3)");
            // The capacity of 3 is given both to the constructor and to the Size property.
            var mru = new MRUQueue(3) { Size = 3 };
            mru.Add("nl", "Nederlands");
            mru.Add("en", "English");
            mru.Add("de", "Deutsch");
            string s;
            // Reading nl makes it recent, so after de and nl are newer, en is the least recently
            // used of the three when fr is added.
            Console.WriteLine("  GetCached(nl): " + mru.GetCached("nl", out s) + " " + s);
            mru.Add("fr", "Français");
            Console.WriteLine("  after Add(fr): " + string.Join(", ", mru.Cast<string>()) + "  (en fell out)");
            // The counters are printed after one lookup of nl and this lookup of en, which has
            // already fallen out.
            Console.WriteLine("  GetCached(en): " + mru.GetCached("en", out s) + "; hits " + mru.HitCount + " of " + mru.GetCount);
            Console.WriteLine("  RemoveByKey(de): " + mru.RemoveByKey("de") + ", Count " + mru.Count);
        }

        /// <summary>
        /// Lists the folder by pattern, sorts the paths with the given comparer and prints the
        /// names on one line; when extra isn't null, its text for each file goes in parentheses.
        /// </summary>
        private static void Print(string title, string dir, string pattern, IComparer comparer, Func<string, string> extra)
        {
            string[] files = Directory.GetFiles(dir, pattern);
            Array.Sort(files, comparer);
            Console.WriteLine("== " + title + ": " + string.Join(", ", files.Select(f => Path.GetFileName(f) + (extra == null ? "" : " (" + extra(f) + ")"))));
        }
    }
}
