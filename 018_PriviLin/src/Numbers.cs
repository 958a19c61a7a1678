/*
 * Reduces an XPath node set to one number: a count, sum, average, minimum or maximum of a field
 * evaluated at each node. Each static method consumes the iterator it is given through MoveNext,
 * so an iterator is good for only one call. Nodes whose field fails to evaluate or convert to
 * double are skipped silently.
 */
using System;
using System.Xml.XPath;

namespace PriviLin
{
	public class Numbers
	{
		public Numbers()
		{
		}

		/// <summary>
		/// The integer is cast to Graph.GraphType, and a type without a matching case returns an
		/// empty string; "#0.##" prints at most two decimals, so 3.456 gives "3.46" and 5 gives
		/// "5".
		/// </summary>
		public string GetNumber(XPathNodeIterator nodes,string sFieldQry,int iType)
		{
			string sResult = "";	
			
			switch ((Graph.GraphType)iType)
			{
				case Graph.GraphType.Count:
					sResult = Count(nodes,sFieldQry).ToString("#0.##");
					break;
				case Graph.GraphType.Average:
					sResult = Avg(nodes,sFieldQry).ToString("#0.##");
					break;
				case Graph.GraphType.Sum:
					sResult = Sum(nodes,sFieldQry).ToString("#0.##");
					break;
				case Graph.GraphType.Min:
					sResult = Min(nodes,sFieldQry).ToString("#0.##");
					break;
				case Graph.GraphType.Max:
					sResult = Max(nodes,sFieldQry).ToString("#0.##");
					break;
			}

			return sResult;
		}

		/// <summary>
		/// sFieldQry is ignored: every node counts, even one whose field is missing.
		/// </summary>
		public static double Count(XPathNodeIterator nodes, string sFieldQry)
		{
			double dResult = 0;	
			
			while( nodes.MoveNext()) 
				dResult++;
			
			return dResult;
		}

		public static double Sum(XPathNodeIterator nodes,string sFieldQry)
		{
			double dResult = 0;	
			
			while( nodes.MoveNext()) 
			{
				try
				{
					object vResult = Global.QueryEvaluate(sFieldQry,nodes);
					dResult+= Convert.ToDouble(Global.ConvertEvaluationResultToString(vResult));

				}
				catch 
				{}
			}

			return dResult;
		}		
        
		/// <summary>
		/// i counts only the values that converted; when none did, the double division 0/0 returns
		/// NaN instead of throwing.
		/// </summary>
		public static double Avg(XPathNodeIterator nodes,string sFieldQry) 
		{
			double dResult = 0;	
			int i=0;
			
			while( nodes.MoveNext()) 
			{
				try
				{
					object vResult = Global.QueryEvaluate(sFieldQry,nodes);
					dResult+= Convert.ToDouble(Global.ConvertEvaluationResultToString(vResult));
					i++;
				}
				catch 
				{}
				
			}

			return dResult/i;
		}

		public static double Min(XPathNodeIterator nodes,string sFieldQry) 
		{
			// -1 means "no value yet" and is also what comes back when nothing converts; for the
			// values 4, 2, 7 the result goes 4, then 2, and stays 2.
			double dResult = -1;	
			
			while( nodes.MoveNext()) 
			{
				try
				{
					object vResult = Global.QueryEvaluate(sFieldQry,nodes);
					double dValue  = Convert.ToDouble(Global.ConvertEvaluationResultToString(vResult));

					if(dResult == -1)
						dResult = dValue;
					else
						if(dValue < dResult)
							dResult = dValue;
				}
				catch 
				{}				
			}

			return dResult;
		}		

		public static double Max(XPathNodeIterator nodes,string sFieldQry) 
		{
			// Uses the same -1 marker as Min; for the values 4, 9, 7 the result goes 4, then 9,
			// and stays 9.
			double dResult = -1;	
			
			while( nodes.MoveNext()) 
			{
				try
				{
					object vResult = Global.QueryEvaluate(sFieldQry,nodes);
					double dValue  = Convert.ToDouble(Global.ConvertEvaluationResultToString(vResult));

					if(dResult == -1)
						dResult = dValue;
					else
						if(dValue > dResult)
						dResult = dValue;
				}
				catch 
				{}
			}

			return dResult;
		}		

	}
}
