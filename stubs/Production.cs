// Stand-in for the framework's stops, OEE figures and prepared intervals: each answers from the
// list put on a producing unit under "Stops", "Counts" or "Intervals"; options are ignored.
using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.DataRepositoryShared
{
	public class RSStopItem
	{
		public DateTime IntervalStart { get; set; }
		public DateTime IntervalEnd { get; set; }
		public double Duration => (this.IntervalEnd - this.IntervalStart).TotalMinutes;
		public string StopReasonColor { get; set; }
		public string StopReasonCaption { get; set; }

		// The unit's stops that overlap the span.
		public static List<RSStopItem> GetRSStopItemsInIntervalList(IRSProxyItem producingUnit, DateTime start, DateTime end, int option, params bool[] options)
		{
			var stops = (List<RSStopItem>)((RSProxyItem)producingUnit)["Stops"] ?? new List<RSStopItem>();
			return stops.Where(x => x.IntervalStart < end && x.IntervalEnd > start).ToList();
		}
	}

	// A counted quantity at Time, or the sums of those in a span.
	public class RSOEEDataItem
	{
		public DateTime Time { get; set; }
		public double ApprovedUnits_Total_data { get; set; }
		public double ProducedUnits_Total_data { get; set; }
		public double ScrappedUnits_Total_data { get; set; }
		public double ReworkedUnits_Total_data { get; set; }

		public static RSOEEDataItem GetRSOEEDataItem(IRSProxyItem producingUnit, DateTime start, DateTime end, params bool[] options)
		{
			var counts = ((List<RSOEEDataItem>)((RSProxyItem)producingUnit)["Counts"] ?? new List<RSOEEDataItem>())
				.Where(x => x.Time >= start && x.Time < end).ToList();
			return new RSOEEDataItem()
			{
				ApprovedUnits_Total_data = counts.Sum(x => x.ApprovedUnits_Total_data),
				ProducedUnits_Total_data = counts.Sum(x => x.ProducedUnits_Total_data),
				ScrappedUnits_Total_data = counts.Sum(x => x.ScrappedUnits_Total_data),
				ReworkedUnits_Total_data = counts.Sum(x => x.ReworkedUnits_Total_data)
			};
		}
	}
}

namespace ALNEVIO.RSProduction.Utilities.Collections
{
	public class PreparedIntervalDataItem
	{
		public DateTime IntervalStart { get; set; }
		public DateTime IntervalEnd { get; set; }
		public List<IRSProxyItem> WorkTimes { get; set; } = new List<IRSProxyItem>();
		public bool HasWorkTime => this.WorkTimes.Count > 0;
		public string Category { get; set; }

		// The unit's prepared intervals that overlap the span.
		public static List<PreparedIntervalDataItem> GetPreparedIntervals(IRSProxyItem producingUnit, DateTime start, DateTime end)
		{
			var intervals = (List<PreparedIntervalDataItem>)((RSProxyItem)producingUnit)["Intervals"] ?? new List<PreparedIntervalDataItem>();
			return intervals.Where(x => x.IntervalStart < end && x.IntervalEnd > start).ToList();
		}
	}
}
