/*
 * Builds a one-day scene with two producing units, a press and an oven, then runs the power
 * calculator twice, once without and once with details, and prints its results. The scene holds
 * power series, hourly prices and CO2e factors, stops, prepared intervals with articles, and
 * counted units. All inputs go into one RSEnvironment and onto the unit items before the
 * calculator is made, because the calculator is given that environment. Data is read only after
 * each LoadEnergyData call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Utilities.Collections;

var start = new DateTime(2026, 3, 2);
var environment = new RSEnvironment();
var press = new RSProxyItem() { ["Name"] = "Press" };
var oven = new RSProxyItem() { ["Name"] = "Oven" };
var meter = new DataLogSerie();
var motor = new DataLogSerie();
var heater = new DataLogSerie();
// Steps every 15 minutes from 23:00 the day before to 23:45, giving 100 samples; the early samples
// put a value in force at midnight, and readings outside the loaded span are left out.
for (var time = start.AddHours(-1); time < start.AddDays(1); time = time.AddMinutes(15))
{
	// Meter readings are Wh per 15-minute step: 1200 from 06:00 through 17:45, and 150 otherwise.
	meter.Add(time, time.Hour >= 6 && time.Hour < 18 ? 1200 : 150);
	environment.CO2eFactorSerie.Add(time, 0.2 + 0.01 * time.Hour);
	// The price is 0.30 from 07:00 up to 20:00 and 0.18 otherwise; the CO2e factor rises 0.01 an
	// hour, from 0.2 at midnight to 0.43 at 23:00.
	environment.PriceSerie.Add(time, time.Hour >= 7 && time.Hour < 20 ? 0.30 : 0.18);
}
// A watt reading holds until the next one: the motor draws 500 W, 4000 W from 06:30, then 500 W
// from 18:00; the heater has no reading before 05:00.
motor.Add(start, 500);
motor.Add(start.AddHours(6.5), 4000);
motor.Add(start.AddHours(18), 500);
heater.Add(start.AddHours(5), 8000);
// The last two sources, a serie under the name None and a source with no producing unit, are the
// cases the tests expect to add nothing.
foreach (var source in new[] { (press, "WattHourSerie", meter), (press, "WattSerie", motor), (oven, "WattSerie", heater), (oven, "None", heater), (null, "WattSerie", heater) })
{
	environment.Model.Add(new RSProxyItem() { ["EntityTypeID"] = RSEntityTypes.PowerSource, ["ProducingUnit"] = source.Item1, [source.Item2] = source.Item3 });
}
// Tuples are start hour, end hour and reason; both tool changes share one reason, so their energy
// lands in one group.
press["Stops"] = new[] { (9, 9.5, "Tool change"), (13, 13.25, "No material"), (15, 16, "Tool change") }.Select(x => new RSStopItem() { IntervalStart = start.AddHours(x.Item1), IntervalEnd = start.AddHours(x.Item2), StopReasonCaption = x.Item3 }).ToList();
oven["Stops"] = new List<RSStopItem>() { new RSStopItem() { IntervalStart = start.AddHours(11), IntervalEnd = start.AddHours(12), StopReasonCaption = "No material" } };
// An article is reached either directly from an article usage or through a work time's order.
var bracket = new RSProxyItem() { ["EntityTypeID"] = RSEntityTypes.RSArticleUsage, ["Article"] = new RSProxyItem() { ["ID"] = Guid.NewGuid(), ["Name"] = "Bracket", ["ArticleNumber"] = "A-100" } };
var hinge = new RSProxyItem() { ["EntityTypeID"] = RSEntityTypes.RSOrderWorkTime, ["Order"] = new RSProxyItem() { ["Article"] = new RSProxyItem() { ["ID"] = Guid.NewGuid(), ["Name"] = "Hinge", ["ArticleNumber"] = "A-200" } } };
// The 09:00 to 09:30 interval carries a category; in the tests a Setup interval counted as waste
// for its article, and an interval with two work times split its energy evenly between them.
press["Intervals"] = new List<PreparedIntervalDataItem>() { Interval(6, 9, null, bracket), Interval(9, 9.5, "Tool change", bracket), Interval(9.5, 18, null, bracket, hinge) };
// The oven's evening interval has no work time, so it gives no article an entry.
oven["Intervals"] = new List<PreparedIntervalDataItem>() { Interval(6, 18, null, hinge), Interval(18, 20, null) };
// Counts are summed over each span that holds their time, here one reading at 08:00 inside the
// bracket-only interval.
press["Counts"] = new List<RSOEEDataItem>() { new RSOEEDataItem() { Time = start.AddHours(8), ProducedUnits_Total_data = 300, ApprovedUnits_Total_data = 290, ScrappedUnits_Total_data = 10 } };
oven["Counts"] = new List<RSOEEDataItem>() { new RSOEEDataItem() { Time = start.AddHours(12), ProducedUnits_Total_data = 500, ApprovedUnits_Total_data = 495, ReworkedUnits_Total_data = 5 } };

IPowerCalculator calculator = new PowerCalculator(environment);
foreach (var details in new[] { false, true })
{
	// With 6-hour groups the cost and emission lists have four entries, keyed by period end as in
	// the tests, so the last prints as 00:00.
	calculator.LoadEnergyData(start, start.AddDays(1), TimeSpan.FromHours(6), details);
	var results = calculator.Data;
	Console.WriteLine("{0}\n  cost per 6 h: {1}\n  kg CO2e per 6 h: {2}", details ? "Details, minute samples:" : "Summary, hourly samples:", Format(results.CostValues), Format(results.EmissonValues));
	foreach (var unit in results.ProducingUnitData)
	{
		// ProducingUnit is read as dynamic, so Name is looked up among the item's named values and
		// is null if never set.
		Console.WriteLine("  {0}: {1:0.##} kWh; stop waste {2:0.##} kWh, cost {3:0.##}, {4:0.##} kg CO2e; W per 6 h: {5}", ((dynamic)unit.ProducingUnit).Name,
			unit.KiloWattHourValues.Sum(x => x.Value), unit.WasteTotalkWh, unit.WasteTotalCost, unit.WasteTotalCO2e, Format(unit.WattValues));
		// ArticleData can be null, as the tests show when the detail step fails, so the loop falls
		// back to an empty list.
		foreach (var x in unit.ArticleData ?? new List<ArticleData>())
		{
			Console.WriteLine("    {0} {1}: {2:0.##} kWh, cost {3:0.##}, {4:0.##} kg CO2e, waste {5:0.##} kWh; produced {6}, approved {7}, scrapped {8}, reworked {9}",
				x.ArticleNumber, x.ArticleName, x.TotalkWh, x.TotalCostkWh, x.TotalEmissionkWh, x.WasteTotalkWh, x.Produced, x.Approved, x.Scrapped, x.Reworked);
		}
	}
	// TotalStopData groups the stops of all units by reason, as in the tests where two units' Jam
	// stops merge.
	foreach (var x in results.TotalStopData)
	{
		Console.WriteLine("  stop {0}: {1} min, {2:0.##} kWh, cost {3:0.##}, {4:0.##} kg CO2e", x.StopCodeName, x.Duration, x.kWh, x.Cost, x.Emisson);
	}
}

// Hours are offsets from start; with no work times given, the interval gives no article an entry.
PreparedIntervalDataItem Interval(double from, double to, string category, params IRSProxyItem[] workTimes)
{
	return new PreparedIntervalDataItem() { IntervalStart = start.AddHours(from), IntervalEnd = start.AddHours(to), Category = category, WorkTimes = workTimes.ToList() };
}

// Shows each value as its time of day and the value with at most two decimals, joined by commas.
string Format(List<DataLogValue> values)
{
	return string.Join(", ", values.Select(x => x.Time.ToString("HH:mm") + " " + x.Value.ToString("0.##")));
}
