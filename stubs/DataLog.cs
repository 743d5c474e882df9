// Stand-in for the framework's data logs: a serie holds readings and answers which fall in a range.
using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Collections;

namespace ALNEVIO.RSProduction.Framework.Collections
{
	public record DataLogValue(DateTime Time, double Value);
}

namespace ALNEVIO.RSProduction.Framework.Data
{
	public class DataLogSerie
	{
		private readonly List<DataLogValue> values = new List<DataLogValue>();

		public void Add(DateTime time, double value)
		{
			this.values.Add(new DataLogValue(time, value));
		}

		// The readings from start up to but not including end.
		public List<DataLogValue> GetValues(DateTime start, DateTime end)
		{
			return this.values.Where(x => x.Time >= start && x.Time < end).ToList();
		}
	}
}
