/*
 * Checks PowerCalculator against small hand-built environments: hourly kWh from watt and watt-hour
 * series, cost and CO2e per group period, power per period, stop waste grouped by reason, and each
 * article's share of interval energy with its counted units. Each test adds sources to the
 * environment field through AddSource; Load then adds one price and one CO2e reading, builds a
 * fresh calculator and returns Data. Because xUnit makes a new instance per test, the environment
 * is shared only by loads within one test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Utilities.Collections;
using Xunit;

namespace Tests
{
	public class PowerCalculatorTests
	{
		private static readonly DateTime Start = new DateTime(2026, 1, 1);
		private readonly RSEnvironment environment = new RSEnvironment();

		// Readings are given as hour, value, hour, value...
		private void AddSource(RSProxyItem unit, string serieName, params double[] readings)
		{
			var serie = new DataLogSerie();
			for (int i = 0; i < readings.Length; i += 2)
			{
				serie.Add(Start.AddHours(readings[i]), readings[i + 1]);
			}
			// Each call adds a separate power source, so two sources on one unit are summed.
			this.environment.Model.Add(new RSProxyItem() { ["EntityTypeID"] = RSEntityTypes.PowerSource, ["ProducingUnit"] = unit, [serieName] = serie });
		}

		private PowerResults Load(double hours, bool calculateDetails, double groupByHours, bool withPrices = true)
		{
			// The price 0.2 holds from Start and the factor 0.5 from an hour before, so both cover
			// the whole span.
			if (withPrices)
			{
				this.environment.PriceSerie.Add(Start, 0.2);
				this.environment.CO2eFactorSerie.Add(Start.AddHours(-1), 0.5);
			}
			var calculator = new PowerCalculator(this.environment);
			calculator.LoadEnergyData(Start, Start.AddHours(hours), TimeSpan.FromHours(groupByHours), calculateDetails);
			return calculator.Data;
		}

		private static IEnumerable<double> Round(IEnumerable<double> values)
		{
			// Rounding to six places lets floating sums compare equal to exact expected values.
			return values.Select(x => Math.Round(x, 6));
		}

		[Fact]
		public void EnergyCostAndCO2ePerUnitAndPeriod()
		{
			var unitA = new RSProxyItem();
			var unitB = new RSProxyItem();
			// No Wh reading in the third hour; those outside the span are left out.
			this.AddSource(unitA, "WattHourSerie", -0.5, 9000, 0.5, 1000, 1.5, 2000, 3.5, 500, 4.5, 9000);
			// Unit A draws 1000 W until 1.5 h, then 3000 W, so hour 1 still takes 1000 W.
			this.AddSource(unitA, "WattSerie", -1, 1000, 1.5, 3000);
			this.AddSource(unitB, "WattSerie", 1, 2000);
			// Were the None serie or the unitless source counted, unit B or the totals would gain
			// 7 or 5 kWh an hour.
			this.AddSource(unitB, "None", 0, 7000);
			this.AddSource(null, "WattSerie", 0, 5000);
			this.environment.PriceSerie.Add(Start.AddHours(2), 0.3);

			var results = this.Load(4, false, 2);

			// The watt in force at each hour's start gives the hour's kWh, 0 before the first reading.
			var units = results.ProducingUnitData.OrderBy(x => x.ProducingUnit == unitB);
			// Unit A: hour 0 is 1 kWh plus the 1000 Wh reading, 2; hour 1 is 1 plus 2, 3; hour 2
			// is 3 with no reading; hour 3 is 3 plus 0.5. Unit B stays 0 until its reading at hour
			// 1.
			Assert.Equal(new[] { 2, 3, 3, 3.5, 0, 2, 2, 2 }, Round(units.SelectMany(x => x.KiloWattHourValues).Select(x => x.Value)));
			Assert.Equal(new[] { Start.AddHours(2), Start.AddHours(4) }, results.CostValues.Select(x => x.Time));
			// First period: 7 kWh at 0.2 gives 1.4 and at 0.5 gives 3.5 kg; second: 10.5 kWh gives
			// 3.15 and 5.25; the four hours average a price of 0.25.
			Assert.Equal(new[] { 1.4, 3.15, 3.5, 5.25, 0.25, 0.5 }, Round(results.CostValues.Concat(results.EmissonValues).Select(x => x.Value).Concat(new[] { results.AverageCost, results.AverageCO2eFactor })));
		}

		[Fact]
		public void PowerIsTheSumOfTheSourcesInForceAtEachPeriodStart()
		{
			var unit = new RSProxyItem();
			this.AddSource(unit, "WattSerie", 0, 1000, 0.5, 2000);
			this.AddSource(unit, "WattSerie", -1, 500, 2.5, 1500);
			this.AddSource(unit, "WattHourSerie", 0.5, 800);

			var results = this.Load(4, false, 2, false);

			// At 0 h the sources give 1000 and 500 W; at 2 h they give 2000 and 500, since 1500
			// starts only at 2.5 h; the watt-hour serie adds no watts.
			Assert.Equal(new[] { 1500.0, 2500 }, results.ProducingUnitData.Single().WattValues.Select(x => x.Value));
			// Without price and CO2e readings both are zero.
			Assert.All(results.CostValues.Concat(results.EmissonValues), x => Assert.Equal(0, x.Value));
		}

		private static RSStopItem Stop(double startMinute, double endMinute, string reason)
		{
			return new RSStopItem() { IntervalStart = Start.AddMinutes(startMinute), IntervalEnd = Start.AddMinutes(endMinute), StopReasonCaption = reason };
		}

		[Fact]
		public void StopWasteIsGroupedByReason()
		{
			var unitA = new RSProxyItem();
			var unitB = new RSProxyItem();
			// 0.1 and 0.05 kWh a minute; a stop takes the minute values keyed from its start to its end.
			this.AddSource(unitA, "WattSerie", 0, 6000);
			this.AddSource(unitB, "WattSerie", 0, 3000);
			// The 30 second stop holds no minute value.
			unitA["Stops"] = new List<RSStopItem>() { Stop(10, 20, "Setup"), Stop(30, 35, "Jam"), Stop(40.25, 40.75, "Setup") };
			unitB["Stops"] = new List<RSStopItem>() { Stop(60, 80, "Jam") };

			var results = this.Load(2, true, 1);

			var a = results.ProducingUnitData.Single(x => x.ProducingUnit == unitA);
			// 1.7 kWh at price 0.2 and factor 0.5 gives 0.34 and 0.85.
			Assert.Equal(new[] { 1.7, 0.34, 0.85 }, Round(new[] { a.WasteTotalkWh, a.WasteTotalCost, a.WasteTotalCO2e }));
			Assert.Equal(new[] { "Setup 1.1 10.5", "Jam 0.6 5" }, a.StopData.Select(x => $"{x.StopCodeName} {Math.Round(x.kWh, 6)} {x.Duration}"));
			// Unit B's Jam adds 21 minute values at 0.05, 1.05 kWh, so across units Jam totals
			// 1.65 kWh over 25 minutes.
			Assert.Equal(new[] { "Jam 1.65 0.33 25", "Setup 1.1 0.22 10.5" }, results.TotalStopData.Select(x => $"{x.StopCodeName} {Math.Round(x.kWh, 6)} {Math.Round(x.Cost, 6)} {x.Duration}"));
		}

		private static PreparedIntervalDataItem Interval(double startSecond, double endSecond, string category, params IRSProxyItem[] workTimes)
		{
			return new PreparedIntervalDataItem() { IntervalStart = Start.AddSeconds(startSecond), IntervalEnd = Start.AddSeconds(endSecond), Category = category, WorkTimes = workTimes.ToList() };
		}

		[Fact]
		public void ArticlesGetTheirShareOfEachIntervalAndErrorsAreLogged()
		{
			var unit = new RSProxyItem();
			this.AddSource(unit, "WattSerie", 0, 6000);
			var usage = new RSProxyItem() { ["EntityTypeID"] = RSEntityTypes.RSArticleUsage, ["Article"] = new RSProxyItem() { ["ID"] = Guid.NewGuid(), ["Name"] = "X" } };
			var order = new RSProxyItem() { ["Order"] = new RSProxyItem() { ["Article"] = new RSProxyItem() { ["ID"] = Guid.NewGuid(), ["Name"] = "Y" } } };
			// The last is shorter than a minute: the minute value before it, times half a minute.
			unit["Intervals"] = new List<PreparedIntervalDataItem>() { Interval(600, 1200, null, usage, order), Interval(1800, 2400, "Setup", usage), Interval(3000, 3600, null), Interval(4210, 4240, null, order) };
			// Counts are not split: each article in an interval gets all counts timed within it,
			// so X takes both readings and Y only the one at 15 minutes.
			unit["Counts"] = new List<RSOEEDataItem>()
			{
				new RSOEEDataItem() { Time = Start.AddMinutes(15), ProducedUnits_Total_data = 10, ApprovedUnits_Total_data = 9 },
				new RSOEEDataItem() { Time = Start.AddMinutes(35), ScrappedUnits_Total_data = 1, ReworkedUnits_Total_data = 4 }
			};

			var results = this.Load(2, true, 1).ProducingUnitData.Single();

			// The first interval's 1.1 kWh is halved between X and Y; the Setup interval gives X
			// 1.1; the interval without work time gives nothing; the last gives Y 0.1 times half a
			// minute.
			Assert.Equal(new[] { "X 0.55", "Y 0.55", "X 1.1", "Y 0.05" }, results.ArticleIntervals.Select(x => $"{x.ArticleName} {Math.Round(x.TotalkWh, 6)}"));
			Assert.Equal(new[] { "Y", "X" }, results.ArticleData.Select(x => x.ArticleName));
			// Y: 0.6 kWh, cost 0.12, 0.3 kg, no waste. X: 1.65 kWh including the Setup interval's
			// 1.1, which is also its waste, costing 0.22 with 0.55 kg.
			Assert.Equal(new[] { 0.6, 0.12, 0.3, 0, 0, 0, 10, 9, 0, 0, 1.65, 0.33, 0.825, 1.1, 0.22, 0.55, 10, 9, 1, 4 }, Round(results.ArticleData.SelectMany(x => new[] {
				x.TotalkWh, x.TotalCostkWh, x.TotalEmissionkWh, x.WasteTotalkWh, x.WasteTotalCostkWh, x.WasteTotalEmissionkWh, x.Produced, x.Approved, x.Scrapped, x.Reworked })));

			// With no minute value before a short interval the detail step fails: it is logged, and the energy stays.
			unit["Intervals"] = new List<PreparedIntervalDataItem>() { Interval(10, 40, null, usage) };
			// The environment's log writes to Console.Error, so redirecting it lets the test read
			// the message naming LoadEnergyData.
			var error = new StringWriter();
			Console.SetError(error);
			// No prices are added again; those from the first load remain in the environment.
			results = this.Load(2, true, 1, false).ProducingUnitData.Single();
			Assert.Contains("LoadEnergyData", error.ToString());
			// 6000 W for 2 hours still gives 12 kWh although the article figures are missing.
			Assert.Equal(12, results.KiloWattHourValues.Sum(x => x.Value), 6);
			Assert.Null(results.ArticleData);
		}
	}
}
