/*
 * Turns each producing unit's logged kWh readings into a time-keyed series and sums the readings
 * that fall inside each stop and each OEE work interval. Those sums are weighted by the shared
 * price and CO2e factor series to get cost and emissions. Stops are totalled per unit, grouped by
 * stop reason caption, then merged across units into plant-wide figures. Article intervals are
 * split evenly among their work times and grouped by article ID. Both passes read and write
 * this.data, so unit kWh values, OEE intervals and the price and factor series must be filled
 * before they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Deedle;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Utilities.Collections;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.DataRepositoryShared;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
	public partial class PowerCalculator : IPowerCalculator
	{
		/// <summary>
		/// Writes each unit's waste totals and grouped StopData, then TotalStopData from all units'
		/// StopData.
		/// </summary>
		private void CalculateStopData(DateTime startDate, DateTime endDate)
		{
			foreach(ProducingUnitPowerData unit in this.data.ProducingUnitData)
			{
				double STOPWasteTotalkWh = 0;
				double STOPWasteTotalCO2e = 0;
				double STOPWasteTotalCost = 0;

				var itemsList = RSStopItem.GetRSStopItemsInIntervalList(unit.ProducingUnit, startDate, endDate, 0, false, true, false, false, false);

				List<StopDataItem> stopData = new List<StopDataItem>();
				Series<DateTime, double> kWhSerie = this.CreateTimeSerie(unit.KiloWattHourValues);

				foreach (RSStopItem item in itemsList)
				{
					var singleStopItem = new StopDataItem()
					{
						Start = item.IntervalStart,
						End = item.IntervalEnd,
						Duration = item.Duration,
						StopCodeColor = item.StopReasonColor,
						StopCodeName = item.StopReasonCaption
					};

					// Deedle's Between includes both ends, so a reading stamped exactly at the
					// stop end still counts.
					var stopSerie = kWhSerie.Between(item.IntervalStart, item.IntervalEnd);

					var stopKwh = stopSerie.Sum();
					// The product pairs values by timestamp, so a reading with no matching price
					// key drops out of the sum.
					var stopCost = (this.priceSerie * stopSerie).Sum();
					var stopEmission = (this.co2efactorsSerie * stopSerie).Sum();
					
					// A NaN sum is stored as 0 so that one stop cannot turn the unit's running
					// totals into NaN.
					singleStopItem.kWh = double.IsNaN(stopKwh) ? 0 : stopKwh;
					singleStopItem.Emisson = double.IsNaN(stopEmission) ? 0 : stopEmission;
					singleStopItem.Cost = double.IsNaN(stopCost) ? 0 : stopCost;
					
					STOPWasteTotalkWh += singleStopItem.kWh;
					STOPWasteTotalCO2e += singleStopItem.Emisson;
					STOPWasteTotalCost += singleStopItem.Cost;

					stopData.Add(singleStopItem);
				}

				unit.WasteTotalkWh = STOPWasteTotalkWh;
				unit.WasteTotalCost = STOPWasteTotalCost;
				unit.WasteTotalCO2e = STOPWasteTotalCO2e;
				

				// Stops with the same caption merge into one row that takes its colour from the
				// first stop. Start and End stay unset, and rows are sorted with the highest kWh
				// first.
				unit.StopData = stopData.GroupBy(x => x.StopCodeName)
										.Select(x => new StopDataItem()
												{
													StopCodeName = x.Key,
													StopCodeColor = x.First().StopCodeColor,
													kWh = x.Sum(y => y.kWh),
													Cost = x.Sum(y => y.Cost),
													Emisson = x.Sum(y => y.Emisson),
													Duration = x.Sum(y => y.Duration)
												})
										.OrderByDescending(x => x.kWh)
										.ToList();
			}

			// Re-grouping the per-unit rows by caption merges equal reasons across units into
			// plant-wide totals.
			this.data.TotalStopData = data.ProducingUnitData.SelectMany(g=>g.StopData)
														.GroupBy(x => x.StopCodeName)
														.Select(x => new StopDataItem()
																{
																	StopCodeName = x.Key,
																	StopCodeColor = x.First().StopCodeColor,
																	kWh = x.Sum(y => y.kWh),
																	Cost = x.Sum(y => y.Cost),
																	Emisson = x.Sum(y => y.Emisson),
																	Duration = x.Sum(y => y.Duration)
																})
														.OrderByDescending(x => x.kWh)
														.ToList();	
		}

		/// <summary>
		/// Builds one row per work time in each interval, stores them as ArticleIntervals, then
		/// sums them per article ID.
		/// </summary>
		private void CalculateArticleData(DateTime selectedStartDate, DateTime selectedEndDate)
		{
			foreach (ProducingUnitPowerData unit in this.data.ProducingUnitData)
			{
				Series<DateTime, double> kWhSerie = this.CreateTimeSerie(unit.KiloWattHourValues);
				List<ArticleData> articleItems = new List<ArticleData>();

				foreach(PreparedIntervalDataItem interval in unit.OEEIntervals)
				{
					if (!interval.HasWorkTime) continue;
						
					// For example, an interval holding two work times gives each article 0.5 of
					// the interval's kWh, cost and emission.
					double part = 1.0 / interval.WorkTimes.Count;		// split worktime and possibly more than one article to get value per article.

					var intervalSerie = kWhSerie.Between(interval.IntervalStart, interval.IntervalEnd);
					
					// With no reading inside the interval, the last earlier reading is scaled by
					// the interval length in minutes. For example, a value of 2 over a 90 s
					// interval gives 3. The value is keyed at that reading's time, so price and
					// CO2e lookups use it.
					if (intervalSerie.IsEmpty)
					{
						var key = kWhSerie.Before(interval.IntervalStart).LastKey();
						var value = kWhSerie[key] * (interval.IntervalEnd - interval.IntervalStart).TotalSeconds / 60;

						intervalSerie = new Series<DateTime,double>(new[] {new KeyValuePair<DateTime, double>(key,value)});
					}

					double TotalKwh = intervalSerie.Sum() * part;
					double TotalEmission = (intervalSerie*co2efactorsSerie).Sum() * part;
					double TotalCost = (intervalSerie*priceSerie).Sum() * part;

					double WasteTotalKwh = 0;
					double WasteTotalCost = 0;
					double WasteTotalEmission = 0;

					// An interval with any category counts wholly as waste.
					if (interval.Category != null)
					{
						WasteTotalKwh = TotalKwh;
						WasteTotalCost = TotalCost;
						WasteTotalEmission = TotalEmission;
					}

					foreach(dynamic item in interval.WorkTimes)
					{
						// An article usage work time holds its article directly; any other work
						// time is reached through its order.
						var article = item.EntityTypeID == DataRepositoryShared.RSEntityTypes.RSArticleUsage ? item.Article : item.Order.Article;
						// Unit counts are read for the whole interval and are not scaled by part.
						var oeeData = RSOEEDataItem.GetRSOEEDataItem(unit.ProducingUnit, interval.IntervalStart, interval.IntervalEnd, false, false);
					
						articleItems.Add(new ArticleData()
										 {
											ID = article.ID,
											Start = interval.IntervalStart,
											End = interval.IntervalEnd,
											ArticleName = article.Name,
											ArticleNumber = article.ArticleNumber,
											TotalkWh = TotalKwh,
											TotalCostkWh = TotalCost,
											TotalEmissionkWh = TotalEmission,
											WasteTotalkWh = WasteTotalKwh,
											WasteTotalCostkWh = WasteTotalCost,
											WasteTotalEmissionkWh = WasteTotalEmission,
											Approved = oeeData.ApprovedUnits_Total_data,
											Produced = oeeData.ProducedUnits_Total_data,
											Scrapped = oeeData.ScrappedUnits_Total_data,
											Reworked = oeeData.ReworkedUnits_Total_data
										 });
					}
				}

				unit.ArticleIntervals = articleItems;

				// Rows are sorted by ascending kWh, with the lowest-energy article first.
				unit.ArticleData = articleItems.GroupBy(x => x.ID).Select(g => new ArticleData()
												 {
													 ID = g.Key,
													 ArticleName = g.First().ArticleName,
													 ArticleNumber = g.First().ArticleNumber,
													 TotalkWh = g.Sum(x => x.TotalkWh),
													 TotalCostkWh = g.Sum(x => x.TotalCostkWh),
													 TotalEmissionkWh = g.Sum(x => x.TotalEmissionkWh),
													 WasteTotalkWh = g.Sum(x => x.WasteTotalkWh),
													 WasteTotalCostkWh = g.Sum(x => x.WasteTotalCostkWh),
													 WasteTotalEmissionkWh = g.Sum(x => x.WasteTotalEmissionkWh),
													 Approved = g.Sum(x => x.Approved),
													 Produced = g.Sum(x => x.Produced),
													 Scrapped = g.Sum(x => x.Scrapped),
													 Reworked = g.Sum(x => x.Reworked)
												 })
											.OrderBy(x => x.TotalkWh)
											.ToList();
			}
		}

		private Series<DateTime, double> CreateTimeSerie(IEnumerable<DataLogValue> dataValues)
		{
			// Sorting by time gives the series ordered keys, which the range lookups such as
			// Between and Before rely on.
			return dataValues.OrderBy(x => x.Time).Select(x => KeyValue.Create(x.Time, x.Value)).ToSeries();
		}

		private static List<DataLogValue> CreateEmptyList(DateTime startDate, DateTime endDate)
		{
			var values = new List<DataLogValue>();
			// Two zero-valued points span the window.
			values.Add(new DataLogValue(startDate, 0));
			values.Add(new DataLogValue(endDate, 0));
			return values;
		}

		private static List<DataLogValue> CreateEmptyList(DateTime startDate, DateTime endDate, TimeSpan step)
		{
			var values = new List<DataLogValue>();
			var tempDate = startDate;
			// endDate is excluded: 0:00 to 1:00 with a 15-minute step gives 0:00, 0:15, 0:30 and
			// 0:45. The step must be positive or the loop never ends.
			while(tempDate < endDate)
			{
				values.Add(new DataLogValue(tempDate, 0));
				tempDate += step;
			}
			return values;
		}
		
		private Series<DateTime, double> GetNearest(Series<DateTime,double> series, DateTime start, DateTime end)
		{
			DateTime startKey;
			DateTime endKey;

			// Each bound widens to the nearest key outside the window. With readings at 10:00 and
			// 10:15, a start of 10:05 begins the slice at 10:00.
			if (series.ContainsKey(start))
				startKey = start;
			else
				startKey = series.Before(start).LastKey();

			if (series.ContainsKey(end))
				endKey = end;
			else
				endKey = series.After(end).FirstKey();

			return series.Between(startKey, endKey);
		}

		private Series<DateTime, double> SumToTimePeriod(Series<DateTime,double> series, TimeSpan period, Lookup lookup)
		{
			List<DateTime> groups = GenerateTimeGroups(series.FirstKey(), series.LastKey(), period);

			// Each chunk's values are summed, and the sum is keyed at its group key plus period,
			// which is the end of the span it covers.
			return series.Resample(groups, 
				                   Direction.Forward,
				                   // For each chunk we get start date, chunk series 
				                   (date, chunk) => chunk.Sum(), 
				                   // Select key of the following chunk
				                   (k, chunk) => k.Add(period));

		}
		
		private Series<DateTime, double> ResampleToTimePeriod(Series<DateTime,double> series, TimeSpan period, Lookup lookup)
		{
			// Keys map to themselves and each next key is the previous plus period; lookup decides
			// how slots without an exact key get a value.
			return series.ResampleUniform(key => key, k2 => k2.Add(period), lookup);
		}
	}
}
