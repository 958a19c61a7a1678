/*
 * Adds a listener that writes to a daily file in a folder and filters by level. It writes one line
 * per level, one without a category, one in capitals and an expanded exception, then removes the
 * listener and prints the file it wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using Dorneno.ErrorHandling;

namespace Examples
{
    // 003 Dorneno.ErrorHandling: DornenoTextWriterTraceListener in Trace.Listeners.
    // args: [log folder] [level Info|Warning|Error|Critical]
    public static class TraceListener
    {
        public static void Run(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "dorneno-trace");
            // With no argument the level is WARNING.
            string level = args.Length > 1 ? args[1] : LogLevels.WARNING;
            Directory.CreateDirectory(folder);

            var listener = new DornenoTextWriterTraceListener("Example", folder, level);
            Trace.Listeners.Add(listener);
            Console.WriteLine("level " + level + ", daily file " + listener.FileName);

            // Trace.WriteLine(message, category) hands the category to the listener. Which lines
            // reach the file is decided by the listener's level.
            Trace.WriteLine("no category: always written");
            Trace.WriteLine("an info line", LogLevels.INFO);
            Trace.WriteLine("a warning line", LogLevels.WARNING);
            Trace.WriteLine("an error line", LogLevels.ERROR);
            Trace.WriteLine("a critical line", LogLevels.CRITICAL);
            // The same level in capital letters, to show how the listener compares categories.
            Trace.WriteLine("an error line in capitals", "ERROR");
            try
            {
                throw new InvalidOperationException("outer failure", new IOException("inner failure"));
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex); // expanded: message, source, stack, inner exception
            }
            // After removal, nothing more is traced into the file while it is read back.
            Trace.Listeners.Remove(listener);

            Console.WriteLine("--- " + Path.GetFileName(listener.FileName));
            // The whole file is printed, read from the path the listener reports.
            foreach (string line in File.ReadAllLines(listener.FileName))
            {
                Console.WriteLine(line);
            }
        }
    }
}
