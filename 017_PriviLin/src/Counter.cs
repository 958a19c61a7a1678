/*
 * Groups XPath-selected nodes by the string value of a group query and reduces each group to one
 * number: a count, sum, minimum, maximum, average, or percentage of all visited nodes. Count picks
 * the reducer from the graph type, then sorts labels and values together. Each reducer walks the
 * iterator once and keeps only nodes whose condition expression evaluates to true. It accumulates
 * per-label results in a Hashtable, copies keys and values into parallel arrays, and shortens long
 * labels when TruncateText is on. The iterator is left at its end afterwards.
 */
using System;
using System.Collections;
using System.Xml.XPath;

namespace PriviLin
{
    public class Counter
    {
        public Counter() { }
        /// <summary>
        /// Shared static switch read by ResolveGroupLabel; Graph.StartGraph turns it off for
        /// MsChart rendering, and because it is static that setting holds for every later call in
        /// the process.
        /// </summary>
        public static bool TruncateText = true;

        /// <summary>
        /// Counts passing nodes per label; for example labels A, B, A under condition "1=1" give
        /// groups A and B with values 2 and 1, in Hashtable order until Count sorts them.
        /// </summary>
        public static void CountGroups(XPathNodeIterator nodes, string sGroupQuery, string sIf, out string[] aGroups, out double[] aValues)
        {
            Hashtable h = new Hashtable();

            while (nodes.MoveNext())
            {
                object o = null;
                try
                {
                    // A failing group query is swallowed: o stays null,
                    // ConvertEvaluationResultToString turns null into an empty string, and the
                    // node is counted under an empty label.
                    o = Global.QueryEvaluate(sGroupQuery, nodes);
                }
                catch (Exception)
                {
                    // Exception handled, sGroupQuery is not a valid XPath query.
                }
                string s = Global.ConvertEvaluationResultToString(o);

                bool bIf = false;
                try
                {
                    // An evaluation error or a non-boolean result makes this line throw, which
                    // leaves bIf false and skips the node.
                    bIf = (bool)nodes.Current.Evaluate(sIf);
                }
                catch { }
                if (bIf)
                {
                    // A missing key reads as null from a Hashtable, marking the first node of a
                    // new label; later hits unbox the count, increment it and store it back.
                    if (h[s] == null)
                        h.Add(s, 1);
                    else
                    {
                        o = h[s];
                        int i = Convert.ToInt32(o);
                        i = i + 1;
                        h[s] = i;
                    }
                }
            }
            // Keys and values are copied from the same Hashtable, so index i of both arrays
            // belongs to the same label.
            aGroups = new string[h.Count];
            aValues = new double[h.Count];

            h.Keys.CopyTo(aGroups, 0);
            h.Values.CopyTo(aValues, 0);
            ResolveGroupLabel(aGroups);

        }

        /// <summary>
        /// Adds up the sum-field values of passing nodes per label; unlike CountGroups, an
        /// exception from the group query is not caught here and leaves this method.
        /// </summary>
        public static void SumGroups(XPathNodeIterator nodes, string sGroupQuery, string sIf, string sSumFieldQry, out string[] aGroups, out double[] aValues)
        {
            Hashtable h = new Hashtable();

            while (nodes.MoveNext())
            {
                object o = Global.QueryEvaluate(sGroupQuery, nodes);
                string s = Global.ConvertEvaluationResultToString(o);

                bool bIf = false;
                try
                {
                    bIf = (bool)nodes.Current.Evaluate(sIf);
                }
                catch { }
                if (bIf)
                {
                    o = Global.QueryEvaluate(sSumFieldQry, nodes);
                    // The field text is cut to its numeric part and parsed; empty or unparsable
                    // text contributes 0, while "12 kg" adds 12.
                    double dSumField = Global.ConvertStrToNum(Global.ConvertEvaluationResultToString(o));
                    if (h[s] == null)
                        h.Add(s, dSumField);
                    else
                    {
                        o = h[s];
                        double dValue = Convert.ToDouble(o);
                        dValue = dValue + dSumField;
                        h[s] = dValue;
                    }
                }
            }

            aGroups = new string[h.Count];
            aValues = new double[h.Count];

            h.Keys.CopyTo(aGroups, 0);
            h.Values.CopyTo(aValues, 0);
            ResolveGroupLabel(aGroups);
        }

        /// <summary>
        /// Keeps the smallest sum-field value per label; the first passing node's value seeds the
        /// group, so values 5, 3, 8 end at 3.
        /// </summary>
        public static void MinGroups(XPathNodeIterator nodes, string sGroupQuery, string sIf, string sSumFieldQry, out string[] aGroups, out double[] aValues)
        {
            Hashtable h = new Hashtable();

            while (nodes.MoveNext())
            {
                object o = Global.QueryEvaluate(sGroupQuery, nodes);
                string s = Global.ConvertEvaluationResultToString(o);

                bool bIf = false;
                try
                {
                    bIf = (bool)nodes.Current.Evaluate(sIf);
                }
                catch { }
                if (bIf)
                {
                    o = Global.QueryEvaluate(sSumFieldQry, nodes);
                    double dSumField = Global.ConvertStrToNum(Global.ConvertEvaluationResultToString(o));
                    if (h[s] == null)
                        h.Add(s, dSumField);
                    else
                    {
                        o = h[s];
                        double dValue = Convert.ToDouble(o);
                        if (dSumField < dValue)
                            dValue = dSumField;
                        h[s] = dValue;
                    }
                }
            }
            
            aGroups = new string[h.Count];
            aValues = new double[h.Count];

            h.Keys.CopyTo(aGroups, 0);
            h.Values.CopyTo(aValues, 0);
            ResolveGroupLabel(aGroups);
        }

        /// <summary>
        /// Keeps the largest sum-field value per label, seeded the same way; values 5, 3, 8 end at
        /// 8.
        /// </summary>
        public static void MaxGroups(XPathNodeIterator nodes, string sGroupQuery, string sIf, string sSumFieldQry, out string[] aGroups, out double[] aValues)
        {
            Hashtable h = new Hashtable();
            while (nodes.MoveNext())
            {
                object o = Global.QueryEvaluate(sGroupQuery, nodes);
                string s = Global.ConvertEvaluationResultToString(o);

                bool bIf = false;
                try
                {
                    bIf = (bool)nodes.Current.Evaluate(sIf);
                }
                catch { }
                if (bIf)
                {
                    o = Global.QueryEvaluate(sSumFieldQry, nodes);
                    double dSumField = Global.ConvertStrToNum(Global.ConvertEvaluationResultToString(o));
                    if (h[s] == null)
                        h.Add(s, dSumField);
                    else
                    {
                        o = h[s];
                        double dValue = Convert.ToDouble(o);
                        if (dSumField > dValue)
                            dValue = dSumField;
                        h[s] = dValue;
                    }
                }
            }
            aGroups = new string[h.Count];
            aValues = new double[h.Count];
            h.Keys.CopyTo(aGroups, 0);
            h.Values.CopyTo(aValues, 0);
            ResolveGroupLabel(aGroups);
        }
        /// <summary>
        /// Averages the sum-field values per label, keeping the running sum in h and the node count
        /// in hc under the same key.
        /// </summary>
        public static void AvgGroups(XPathNodeIterator nodes, string sGroupQuery, string sIf, string sSumFieldQry, out string[] aGroups, out double[] aValues)
        {
            Hashtable h = new Hashtable();
            Hashtable hc = new Hashtable();

            while (nodes.MoveNext())
            {
                object o = Global.QueryEvaluate(sGroupQuery, nodes);
                string s = Global.ConvertEvaluationResultToString(o);

                bool bIf = false;
                try
                {
                    bIf = (bool)nodes.Current.Evaluate(sIf);
                }
                catch { }
                if (bIf)
                {
                    o = Global.QueryEvaluate(sSumFieldQry, nodes);
                    double dSumField = Global.ConvertStrToNum(Global.ConvertEvaluationResultToString(o));
                    if (h[s] == null)
                    {
                        h.Add(s, dSumField);
                        hc.Add(s, 1);
                    }
                    else
                    {
                        o = h[s];
                        double dValue = Convert.ToDouble(o);
                        dValue = dValue + dSumField;
                        h[s] = dValue;
                        o = hc[s];
                        int i = Convert.ToInt32(o);
                        i = i + 1;
                        hc[s] = i;
                    }
                }
            }
            
            aGroups = new string[h.Count];
            aValues = new double[h.Count];
            double[] aCount = new double[h.Count];

            h.Keys.CopyTo(aGroups, 0);
            h.Values.CopyTo(aValues, 0);
            hc.Values.CopyTo(aCount, 0);
            // Each sum is divided by the count copied at the same index, so a sum of 9 over 3
            // nodes gives 3.
            for (int i = 0; i < aCount.Length; i++)
                aValues[i] = aValues[i] / aCount[i];

            ResolveGroupLabel(aGroups);
        }

        /// <summary>
        /// Gives each label's share of all visited nodes as a percentage.
        /// </summary>
        public static void PercentageGroups(XPathNodeIterator nodes, string sGroupQuery, string sIf, out string[] aGroups, out double[] aValues)
        {
            Hashtable h = new Hashtable();
            Hashtable hc = new Hashtable();

            int iTotalCount = 0;
            while (nodes.MoveNext())
            {
                object o = null;
                try
                {
                    o = Global.QueryEvaluate(sGroupQuery, nodes);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                    System.Diagnostics.Trace.WriteLine(ex.StackTrace);
                }
                string s = Global.ConvertEvaluationResultToString(o);

                bool bIf = false;
                try
                {
                    bIf = (bool)nodes.Current.Evaluate(sIf);
                }
                catch { }
                if (bIf)
                {
                    int iNumberOfitems = 0;
                    if (h[s] == null)
                    {
                        h.Add(s, 1);
                        iNumberOfitems++;
                    }
                    else
                    {
                        o = h[s];
                        iNumberOfitems = Convert.ToInt32(o);
                        iNumberOfitems++;
                    }
                    h[s] = iNumberOfitems;
                }
                // The total counts every node the iterator visits, including those whose condition
                // failed. With 10 nodes of which 3 pass under label A, A gets 3 / 10 * 100 = 30,
                // so the values need not add up to 100.
                iTotalCount++;
            }
            
            aGroups = new string[h.Count];
            aValues = new double[h.Count];
            double[] aCount = new double[h.Count];

            h.Keys.CopyTo(aGroups, 0);
            h.Values.CopyTo(aValues, 0);
            hc.Values.CopyTo(aCount, 0);
            for (int i = 0; i < aGroups.Length; i++)
                aValues[i] = (aValues[i]/iTotalCount)*100;

            ResolveGroupLabel(aGroups);
        }

        /// <summary>
        /// Shortens each label in place through Global.ResolveLabelText when TruncateText is set;
        /// an exception is traced, and labels already rewritten keep their new text.
        /// </summary>
        private static void ResolveGroupLabel(string[] aGroups)
        {
            try
            {
                if (TruncateText)
                {
                    for (int i = 0; i < aGroups.Length; i++)
                        aGroups[i] = Global.ResolveLabelText(aGroups[i]);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Dispatches on the integer graph type; only the Average, Sum, Min and Max reducers
        /// receive the sum field. Labels are already shortened when the sort runs, so ordering uses
        /// the shortened text.
        /// </summary>
        internal static void Count(XPathNodeIterator nodes, string sGroupQuery, int iGraphType, string sIf, string sSumField, out string[] aGroups, out double[] aValues)
        {
            aGroups = null;
            aValues = null;

            switch ((Graph.GraphType)iGraphType)
            {
                case Graph.GraphType.Count:
                    CountGroups(nodes, sGroupQuery, sIf, out aGroups, out aValues);
                    break;
                case Graph.GraphType.Average:
                    AvgGroups(nodes, sGroupQuery, sIf, sSumField, out aGroups, out aValues);
                    break;
                case Graph.GraphType.Sum:
                    SumGroups(nodes, sGroupQuery, sIf, sSumField, out aGroups, out aValues);
                    break;
                case Graph.GraphType.Min:
                    MinGroups(nodes, sGroupQuery, sIf, sSumField, out aGroups, out aValues);
                    break;
                case Graph.GraphType.Max:
                    MaxGroups(nodes, sGroupQuery, sIf, sSumField, out aGroups, out aValues);
                    break;
                case Graph.GraphType.Percentage:
                    PercentageGroups(nodes, sGroupQuery, sIf, out aGroups, out aValues);
                    break;
            }

            // The groups are sorted so the output can be combined with other results.
            if (aGroups != null && aValues != null)
                Array.Sort(aGroups, aValues);
        }
    }
}
