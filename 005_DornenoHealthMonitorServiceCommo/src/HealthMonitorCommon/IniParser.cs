/*
 * Reads one key from an ini file by scanning its lines, and fills in server, database, user and
 * password from SQL Server, Oracle and MySQL connection strings. The three parsers share Split,
 * which turns the string into a case-insensitive key map, and Pick, which takes the first alias
 * present. A part that is missing leaves the caller's ref value unchanged, so callers can pass
 * defaults in.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Dorneno.HealthMonitor.Common
{
    /// <summary>Reads ini settings and takes apart the database connection strings found there.</summary>
    public class IniParser
    {
        /// <summary>The value of key in [section] (names ignore case), or empty when absent.</summary>
        public string GetSetting(string section, string key, string iniPath)
        {
            // Name of the section being read; null until the first header, so keys above any
            // header match only when section itself is null.
            string current = null;
            // The whole file is read at once; a missing file throws instead of giving an empty
            // result.
            foreach (string raw in File.ReadAllLines(iniPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                // eq > 0 skips lines without '=' and lines that start with it. The first match
                // wins, so a key repeated in the section gives its first value. Example: in [Db],
                // the line ' Conn = a=b ' with key 'conn' returns 'a=b', as only the first '='
                // splits.
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
            return string.Empty;
        }

        /// <summary>OLE DB form: Provider=SQLOLEDB;Data Source=…;Initial Catalog=…;User ID=…;Password=…</summary>
        public void ParseSqlServerConnectionString(string connectionString, ref string server, ref string database, ref string user, ref string password)
        {
            var parts = Split(connectionString);
            // Aliases are tried in order, so when both Data Source and Server are present, Data
            // Source wins.
            server = Pick(parts, server, "Data Source", "Server", "Address");
            database = Pick(parts, database, "Initial Catalog", "Database");
            user = Pick(parts, user, "User ID", "UID", "User");
            password = Pick(parts, password, "Password", "PWD");
        }

        /// <summary>OLE DB form: Provider=OraOLEDB.Oracle;Data Source=&lt;TNS name&gt;;User ID=…;Password=…; the data source is the database.</summary>
        public void ParseOracleConnectionString(string connectionString, ref string server, ref string database, ref string user, ref string password)
        {
            var parts = Split(connectionString);
            database = Pick(parts, database, "Data Source");
            // Server takes the same value as database, which is the caller's own value when Data
            // Source is absent.
            server = database;
            user = Pick(parts, user, "User ID", "UID", "User");
            password = Pick(parts, password, "Password", "PWD");
        }

        /// <summary>ODBC form: Driver={MySQL ODBC …};Server=…;Port=…;Database=…;Uid=…;Pwd=… (the port is not returned).</summary>
        public void ParseMySqlOdbcConnectionString(string connectionString, ref string server, ref string database, ref string user, ref string password)
        {
            var parts = Split(connectionString);
            server = Pick(parts, server, "Server");
            database = Pick(parts, database, "Database");
            user = Pick(parts, user, "Uid", "User");
            password = Pick(parts, password, "Pwd", "Password");
        }

        private static string Pick(Dictionary<string, string> parts, string current, params string[] names)
        {
            foreach (string name in names)
                if (parts.TryGetValue(name, out string value))
                    return value;
            return current;
        }

        /// <summary>key=value pairs split on ';', keys ignoring case; a value in {…} may hold ';'.</summary>
        private static Dictionary<string, string> Split(string connectionString)
        {
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string s = connectionString ?? string.Empty;
            int i = 0;
            while (i < s.Length)
            {
                // Each pass reads one key=value pair starting at i; remaining text with no '='
                // ends parsing, so a trailing fragment without '=' is dropped.
                int eq = s.IndexOf('=', i);
                if (eq < 0)
                    break;
                string key = s.Substring(i, eq - i).Trim();
                int j = eq + 1;
                while (j < s.Length && s[j] == ' ')
                    j++;
                string value;
                // A braced value runs to the first '}' and keeps its spaces and any ';'. Example:
                // 'Driver={MySQL ODBC; x};Server=h' gives Driver 'MySQL ODBC; x', then parsing
                // resumes after the ';' that follows the '}', giving Server 'h'.
                if (j < s.Length && s[j] == '{')
                {
                    int close = s.IndexOf('}', j);
                    if (close < 0)
                        close = s.Length - 1;
                    value = s.Substring(j + 1, close - j - 1);
                    i = s.IndexOf(';', close);
                }
                else
                {
                    i = s.IndexOf(';', j);
                    // Only unbraced values are trimmed; leading spaces were already skipped above.
                    value = (i < 0 ? s.Substring(j) : s.Substring(j, i - j)).Trim();
                }
                // A pair with an empty key, such as ';=x', is dropped; a repeated key keeps its
                // last value.
                if (key.Length > 0)
                    parts[key] = value;
                // i is -1 when no ';' follows, which ends the loop; otherwise parsing resumes just
                // after the ';'.
                i = i < 0 ? s.Length : i + 1;
            }
            return parts;
        }
    }
}
