/*
 * Holds what the power calculator hands back: an interface to load a span and read the result,
 * totals per group period, and, for each producing unit, its energy, power, stop waste and article
 * figures. LoadEnergyData fills Data, so it must be called first.
 */
using System;
using System.Collections.Generic;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Utilities.Collections;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
	public interface IPowerCalculator
	{
		PowerResults Data { get; }
		/// <summary>
		/// groupByPeriod sets the spacing of the cost, emission and watt lists; the tests check
		/// stop and article figures only with calculateDetails on.
		/// </summary>
		void LoadEnergyData(DateTime startDate, DateTime endDate, TimeSpan groupByPeriod, bool calculateDetails);
	}

	public class PowerResults
	{
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
		public double AverageCO2eFactor { get; set; }
		public List<DataLogValue> EmissonValues { get; set; }
		/// <summary>
		/// In the tests this is the mean over the span, e.g. hours priced 0.2, 0.2, 0.3, 0.3 give
		/// 0.25.
		/// </summary>
		public double AverageCost { get; set; }
		public List<DataLogValue> CostValues { get; set; }
		public List<ProducingUnitPowerData> ProducingUnitData { get; set; }
		public List<StopDataItem> TotalStopData { get; set; }
	}

	public class ProducingUnitPowerData
	{
		public IRSProxyItem ProducingUnit { get; set; }
		/// <summary>
		/// One value per hour in the summary run; WattValues has one per group period, the sum of
		/// the sources in force at its start.
		/// </summary>
		public List<DataLogValue> KiloWattHourValues { get; set; }
		public List<DataLogValue> WattValues { get; set; }
		/// <summary>
		/// Energy, cost and CO2e of this unit's stops, summed over StopData, which holds one entry
		/// per stop reason.
		/// </summary>
		public double WasteTotalkWh { get; set; }
		public double WasteTotalCost { get; set; }
		public double WasteTotalCO2e { get; set; }
		public List<StopDataItem> StopData { get; set; }
		public List<PreparedIntervalDataItem> OEEIntervals { get; set; }
		/// <summary>
		/// ArticleIntervals has one entry per article per interval; ArticleData sums these per
		/// article.
		/// </summary>
		public List<ArticleData> ArticleIntervals { get; set; }
		public List<ArticleData> ArticleData { get; set; }
	}

	public class StopDataItem
	{
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
		/// <summary>
		/// Minutes, added up over a reason's stops when grouped.
		/// </summary>
		public double Duration { get; set; }
		public string StopCodeColor { get; set; }
		public string StopCodeName { get; set; }
		public double kWh { get; set; }
		public double Cost { get; set; }
		public double Emisson { get; set; }
	}

	public class ArticleData
	{
		public Guid ID { get; set; }
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
		public string ArticleName { get; set; }
		public string ArticleNumber { get; set; }
		public double TotalkWh { get; set; }
		public double TotalCostkWh { get; set; }
		public double TotalEmissionkWh { get; set; }
		public double WasteTotalkWh { get; set; }
		public double WasteTotalCostkWh { get; set; }
		public double WasteTotalEmissionkWh { get; set; }
		public double Approved { get; set; }
		public double Produced { get; set; }
		public double Scrapped { get; set; }
		public double Reworked { get; set; }
	}
}
