/*
 * Computes one aggregate over an XPath node set and returns it as text. GetNumber casts the
 * integer type to Graph.GraphType and calls the matching static helper. Sum, Avg, Min and Max walk
 * the iterator and evaluate the field query at each node through Global. Each result is converted
 * to double, and nodes whose value fails to convert are skipped without error. Every helper
 * advances the iterator it receives, so one iterator can feed only one aggregate.
 */
using System;
using System.Xml.XPath;
using System.Windows.Forms;

namespace PriviLin
{
    public class Numbers
    {
        public Numbers()
        {
        }
        public string GetNumber(XPathNodeIterator nodes, string sFieldQry, int iType)
        {
            string result = "";
            switch ((PriviLin.Graph.GraphType)iType)
            {
                case PriviLin.Graph.GraphType.Count:
                    // "#0.##" keeps at most two decimals and drops trailing zeros: 3.456 gives
                    // "3.46", and 5.0 gives "5".
                    result = Count(nodes, sFieldQry).ToString("#0.##");
                    break;
                case PriviLin.Graph.GraphType.Average:
                    result = Avg(nodes, sFieldQry).ToString("#0.##");
                    break;
                case PriviLin.Graph.GraphType.Sum:
                    result = Sum(nodes, sFieldQry).ToString("#0.##");
                    break;
                case PriviLin.Graph.GraphType.Min:
                    result = Min(nodes, sFieldQry).ToString("#0.##");
                    break;
                case PriviLin.Graph.GraphType.Max:
                    result = Max(nodes, sFieldQry).ToString("#0.##");
                    break;
            }
            // Any type outside the five handled cases returns an empty string.
            return result;
        }
        public static double Count(XPathNodeIterator nodes, string sFieldQry)
        {
            // Only the nodes are counted; sFieldQry is not read.
            double dResult = 0;
            while (nodes.MoveNext()) dResult++;
            return dResult;
        }
        public static double Sum(XPathNodeIterator nodes, string sFieldQry)
        {
            double result = 0;
            while (nodes.MoveNext())
            {
                try
                {
                    // The iterator itself is passed, so the query is evaluated at its current
                    // node.
                    object oResult = Global.QueryEvaluate(sFieldQry, nodes);
                    result += System.Convert.ToDouble(Global.ConvertEvaluationResultToString(oResult));
                }
                catch
                {
                }
            }
            return result;
        }
        public static double Avg(XPathNodeIterator nodes, string sFieldQry)
        {
            double result = 0;
            int count = 0;
            while (nodes.MoveNext())
            {
                try
                {
                    object oResult = Global.QueryEvaluate(sFieldQry, nodes);
                    result += System.Convert.ToDouble(Global.ConvertEvaluationResultToString(oResult));
                    // Only nodes that convert are counted, so skipped nodes do not lower the
                    // average: the values 4, "x" and 8 give 6.
                    count++;
                }
                catch { }
            }
            return result / count;
        }
        public static double Min(XPathNodeIterator nodes, string sFieldQry)
        {
            // -1 means no value yet. The first converted value replaces it, and -1 is returned
            // when no node converts.
            double result = -1;
            while (nodes.MoveNext())
            {
                try
                {
                    double hResult;
                    object oResult = Global.QueryEvaluate(sFieldQry, nodes);
                    hResult = System.Convert.ToDouble(Global.ConvertEvaluationResultToString(oResult));
                    if (result == -1) result = hResult;
                    else if (hResult < result) result = hResult;
                }
                catch { }
            }
            return result;
        }
        public static double Max(XPathNodeIterator nodes, string sFieldQry)
        {
            // The same -1 marker as in Min: it is replaced by the first converted value and
            // returned when nothing converts.
            double result = -1;
            while (nodes.MoveNext())
            {
                try
                {
                    double hResult;
                    object oResult = Global.QueryEvaluate(sFieldQry, nodes);
                    hResult = System.Convert.ToDouble(Global.ConvertEvaluationResultToString(oResult));
                    if (result == -1) result = hResult;
                    else if (hResult > result) result = hResult;
                }
                catch { }
            }
            return result;
        }
    }
}
