/*
 * Finds each public static Run method on a type in the Examples namespace, picks one by the first
 * argument, matched without regard to case, and passes it the remaining arguments.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Examples
{
    // mono Examples.exe <name> [args]: runs the static Run(string[]) of the class Examples.<name>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var types = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => t.Namespace == "Examples" && t.GetMethod("Run", BindingFlags.Public | BindingFlags.Static) != null)
                .ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
            if (args.Length == 0 || !types.ContainsKey(args[0]))
            {
                Console.WriteLine("usage: mono Examples.exe <" + string.Join("|", types.Keys.OrderBy(k => k)) + "> [args]");
                return 1;
            }
            // Exceptions thrown inside Run reach the caller wrapped in TargetInvocationException.
            types[args[0]].GetMethod("Run").Invoke(null, new object[] { args.Skip(1).ToArray() });
            return 0;
        }
    }
}
