using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorneno.ML.LogCheck.Common
{
	/// <summary>
	/// Thresholds from a distribution: per key the given percentile (0-100) of its values, by
	/// linear interpolation between the nearest ranks (the values 1..10 give 9.1 at 90).
	/// </summary>
	public class DistributionComputer : IDisposable
	{
		private readonly int m_iPercentile;

		public DistributionComputer(int iPercentile)
		{
			m_iPercentile = Math.Max(0, Math.Min(100, iPercentile));
		}

		public Dictionary<string, double> ComputeThresholds(Dictionary<string, List<int>> data)
		{
			Dictionary<string, double> result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
			if (data == null)
				return result;
			foreach (KeyValuePair<string, List<int>> kv in data)
			{
				if (kv.Value == null || kv.Value.Count == 0)
					continue;
				int[] values = kv.Value.OrderBy(v => v).ToArray();
				double rank = m_iPercentile / 100.0 * (values.Length - 1);
				int lower = (int)Math.Floor(rank);
				int upper = Math.Min(values.Length - 1, lower + 1);
				result[kv.Key] = values[lower] + (rank - lower) * (values[upper] - values[lower]);
			}
			return result;
		}

		public void Dispose()
		{
		}
	}
}
