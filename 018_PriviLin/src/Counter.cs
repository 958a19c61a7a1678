/*
 * Groups the nodes of an XPath iterator by the string value of a group query and reduces each
 * group to one number: a count, sum, minimum, maximum, average or percentage. Count picks the
 * reducer from the graph type. Every reducer walks the iterator once and keeps running values in a
 * Hashtable keyed by group label. It then copies keys and values into parallel arrays and shortens
 * the labels, and Count sorts both arrays together by label. Nodes whose condition fails or is not
 * true are left out of each aggregate, and an iterator already at its end yields no groups.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Xml.XPath;


namespace PriviLin
{
	public class Counter
	{
        /// <summary>
        /// Static and shared by all callers. Graph.StartGraph sets it false when the MsChart flag
        /// is on, which turns off label shortening for every later call in the process.
        /// </summary>
        public static bool TruncateText = true;

		public Counter()
		{
		}

        /// <summary>
        /// Each node whose condition holds adds 1 to its group; groups a, b, a give a=2, b=1.
        /// </summary>
        public static void CountGroups(XPathNodeIterator nodes, 
            string sGroupQuery, string sIf, out string[] aGroups, out double[] aValues)
        {
            Hashtable oGroups = new Hashtable();
            while (nodes.MoveNext())
            {
                object os = null;
                try
                {
                    // A group query that throws leaves os null, and
                    // ConvertEvaluationResultToString then returns an empty string, so such nodes
                    // are counted under the label "".
                    os = Global.QueryEvaluate(sGroupQuery, nodes);
                }
                catch (Exception)
                {
                    //some compare exception in case of not-existing attribute
                }
                string sGroup = Global.ConvertEvaluationResultToString(os); ;
                
                bool bIf = false;
                try
                {
                    // The cast throws when sIf yields a number, string or node set instead of a
                    // boolean. The catch leaves bIf false and the node is skipped, so a condition
                    // must be a comparison or boolean expression such as "1=1".
                    bIf = (bool)nodes.Current.Evaluate(sIf);
                }
                catch
                {
                }
                if (bIf)
                {
                    if (oGroups[sGroup] == null)
                    {
                        oGroups.Add(sGroup, 1);
                    }
                    else
                    {
                        int iCount = Convert.ToInt32(oGroups[sGroup]);
                        iCount += 1;
                        oGroups[sGroup] = iCount;
                    }
                }

            }
            // Keys and Values of the same Hashtable enumerate in matching order, so aGroups[i] and
            // aValues[i] belong together.
            aGroups = new string[oGroups.Count];
            aValues = new double[oGroups.Count];
            oGroups.Keys.CopyTo(aGroups, 0);
            oGroups.Values.CopyTo(aValues, 0);
            ResolveGroupLabel(aGroups);
        }

        public static void SumGroups(XPathNodeIterator nodes, string sGroupQuery, string sIf, string sSumFieldQry, out string[] aGroups, out double[] aValues)
        {
            Hashtable oGroups = new Hashtable();
            while (nodes.MoveNext())
            {
                // Unlike CountGroups and PercentageGroups, a throwing group query is not caught
                // here and ends the whole call.
                string sGroup = Global.ConvertEvaluationResultToString(Global.QueryEvaluate(sGroupQuery, nodes));
                bool bIf = false;
                try
                {
                    bIf = (bool)nodes.Current.Evaluate(sIf);
                }
                catch
                {
                }
                if (bIf)
                {
                    // The field text goes through ConvertStrToNum, so missing or non-numeric
                    // values add 0 rather than being skipped: "10", "" and "2.5" sum to 12.5.
                    double dSumVal = Global.ConvertStrToNum(
                        Global.ConvertEvaluationResultToString(Global.QueryEvaluate(sSumFieldQry, nodes)));
                    if (oGroups[sGroup] == null)
                    {
                        oGroups.Add(sGroup, dSumVal);
                    }
                    else
                    {
                        double dCurrVal = Convert.ToDouble(oGroups[sGroup]);
                        dCurrVal += dSumVal;
                        oGroups[sGroup] = dCurrVal;
                    }
                }

            }
            aGroups = new string[oGroups.Count];
            aValues = new double[oGroups.Count];
            oGroups.Keys.CopyTo(aGroups, 0);
            oGroups.Values.CopyTo(aValues, 0);
            ResolveGroupLabel(aGroups);
        }

        public static void MinGroups(XPathNodeIterator nodes, string sGroupQuery, string sIf, string sSumFieldQry, out string[] aGroups, out double[] aValues)
        {
            Hashtable oGroups = new Hashtable();
            while (nodes.MoveNext())
            {
                string sGroup = Global.ConvertEvaluationResultToString(Global.QueryEvaluate(sGroupQuery, nodes));
                bool bIf = false;
                try
                {
                    bIf = (bool)nodes.Current.Evaluate(sIf);
                }
                catch
                {
                }
                if (bIf)
                {
                    double dSumVal = Global.ConvertStrToNum(
                        Global.ConvertEvaluationResultToString(Global.QueryEvaluate(sSumFieldQry, nodes)));
                    if (oGroups[sGroup] == null)
                    {
                        oGroups.Add(sGroup, dSumVal);
                    }
                    else
                    {
                        double dCurrVal = Convert.ToDouble(oGroups[sGroup]);
                        // The first value seeds the group and later ones replace it only when
                        // smaller, so 5, 3, 7 leaves 3. A missing value reads as 0 and therefore
                        // becomes the minimum.
                        if (dSumVal < dCurrVal)
                        {
                            dCurrVal = dSumVal;
                        }
                        oGroups[sGroup] = dCurrVal;
                    }
                }

            }
            aGroups = new string[oGroups.Count];
            aValues = new double[oGroups.Count];
            oGroups.Keys.CopyTo(aGroups, 0);
            oGroups.Values.CopyTo(aValues, 0);
            ResolveGroupLabel(aGroups);
        }

        public static void MaxGroups(XPathNodeIterator nodes, string sGroupQuery, string sIf, string sSumFieldQry, out string[] aGroups, out double[] aValues)
        {
            Hashtable oGroups = new Hashtable();
            while (nodes.MoveNext())
            {
                string sGroup = Global.ConvertEvaluationResultToString(Global.QueryEvaluate(sGroupQuery, nodes));
                bool bIf = false;
                try
                {
                    bIf = (bool)nodes.Current.Evaluate(sIf);
                }
                catch
                {
                }
                if (bIf)
                {
                    double dSumVal = Global.ConvertStrToNum(
                        Global.ConvertEvaluationResultToString(Global.QueryEvaluate(sSumFieldQry, nodes)));
                    if (oGroups[sGroup] == null)
                    {
                        oGroups.Add(sGroup, dSumVal);
                    }
                    else
                    {
                        double dCurrVal = Convert.ToDouble(oGroups[sGroup]);
                        // Mirrors MinGroups with the comparison reversed: 5, 3, 7 leaves 7.
                        if (dSumVal > dCurrVal)
                        {
                            dCurrVal = dSumVal;
                        }
                        oGroups[sGroup] = dCurrVal;
                    }
                }

            }
            aGroups = new string[oGroups.Count];
            aValues = new double[oGroups.Count];
            oGroups.Keys.CopyTo(aGroups, 0);
            oGroups.Values.CopyTo(aValues, 0);
            ResolveGroupLabel(aGroups);
        }

        public static void AvgGroups(XPathNodeIterator nodes, string sGroupQuery, string sIf, string sSumFieldQry, out string[] aGroups, out double[] aValues)
        {
            Hashtable oGroups = new Hashtable();
            // Uses the same keys as oGroups and counts how many values went into each sum.
            Hashtable oCounts = new Hashtable();
            while (nodes.MoveNext())
            {
                string sGroup = Global.ConvertEvaluationResultToString(Global.QueryEvaluate(sGroupQuery, nodes));
                bool bIf = false;
                try
                {
                    bIf = (bool)nodes.Current.Evaluate(sIf);
                }
                catch
                {
                } 
                if (bIf)
                {
                    
                    double dSumVal = Global.ConvertStrToNum(
                        Global.ConvertEvaluationResultToString(Global.QueryEvaluate(sSumFieldQry, nodes)));

                    if (oGroups[sGroup] == null)
                    {
                        oGroups.Add(sGroup, dSumVal);
                        oCounts.Add(sGroup, 1);
                    }
                    else
                    {
                        double dCurrVal = Convert.ToDouble(oGroups[sGroup]);
                        dCurrVal += dSumVal;
                        oGroups[sGroup] = dCurrVal;

                        int iCount = Convert.ToInt32(oCounts[sGroup]);
                        iCount += 1;
                        oCounts[sGroup] = iCount;
                    }
                }

            }
            aGroups = new string[oGroups.Count];
            aValues = new double[oGroups.Count];
            double[] aCounts = new double[oGroups.Count];

            oGroups.Keys.CopyTo(aGroups, 0);
            oGroups.Values.CopyTo(aValues, 0);
            oCounts.Values.CopyTo(aCounts, 0);

            // Each sum is divided by the count at the same index, so a sum of 12 from 3 values
            // gives 4. Every count starts at 1, so the divisor is not zero.
            for(int i = 0; i < aCounts.Length; i++)
            {
                aValues[i] = aValues[i] / aCounts[i];
            }
            ResolveGroupLabel(aGroups);
        }

        public static void PercentageGroups(XPathNodeIterator nodes, string sGroupQuery, string sIf, out string[] aGroups, out double[] aValues)
        {
            Hashtable oGroups = new Hashtable();
            Hashtable oCounts = new Hashtable();

            // Counts every node walked, including those rejected by sIf, so percentages are shares
            // of all nodes, not of the accepted ones.
            int iCount = 0;

            while (nodes.MoveNext())
            {
                object os = null;
                try
                {
                    os = Global.QueryEvaluate(sGroupQuery, nodes);
                }
                catch (Exception exc)
                {
                    Trace.WriteLine(exc.Message);
                    Trace.WriteLine(exc.StackTrace);
                    //some compare exception in case of not-existing attribute
                }
                string sGroup = Global.ConvertEvaluationResultToString(os);

                bool bIf = false;
                try
                {
                    bIf = (bool)nodes.Current.Evaluate(sIf);
                }
                catch
                {
                }
                if (bIf)
                {
                    int iGroupCount = 0;
                    if (oGroups[sGroup] == null)
                    {
                        oGroups.Add(sGroup, 1);
                        iGroupCount++;
                    }
                    else
                    {
                        iGroupCount = Convert.ToInt32(oGroups[sGroup]);
                        iGroupCount += 1;
                    }

                    oGroups[sGroup] = iGroupCount;
                }
                iCount++;
            }

            aGroups = new string[oGroups.Count];
            aValues = new double[oGroups.Count];
            double[] aCounts = new double[oGroups.Count];

            oGroups.Keys.CopyTo(aGroups, 0);
            oGroups.Values.CopyTo(aValues, 0);
            oCounts.Values.CopyTo(aCounts, 0);

            for (int i = 0; i < aGroups.Length; i++)
            {
                // With 8 nodes walked and 2 in group a, a gets 2 / 8 * 100 = 25. When no group
                // exists the loop does not run, so an iCount of 0 is not divided by.
                aValues[i] = (aValues[i] / iCount) * 100; ;
            }
            ResolveGroupLabel(aGroups);
        }

        /// <summary>
        /// Runs before Count's sort, so sorting uses the shortened labels. Two long labels that
        /// share their first 40 characters come out with the same text.
        /// </summary>
        private static void ResolveGroupLabel(string[] aGroups)
        {
            try
            {
                if (TruncateText)
                {
                    for (int i = 0; i < aGroups.Length; i++)
                    {
                        aGroups[i] = Global.ResolveLabelText(aGroups[i]);
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
            }
        }

        internal static void Count(XPathNodeIterator nodes, 
            string sGroupQuery, 
            int iGraphType, 
            string sIf, 
            string sSumField,
            out string[] aGroups,
            out double[] aValues)
        {
            aGroups = null;
            aValues = null;

            // A type not listed here, including None, leaves both arrays null, and callers receive
            // null arrays.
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
            if (aGroups != null && aValues != null)
            {
                // Sorting with aGroups as keys reorders aValues in step, keeping each value beside
                // its label.
                Array.Sort(aGroups, aValues);
            }
        }
	}
}
