/*
 * Computes energy use, CO2e emissions and cost over a date range for power sources that are linked
 * to producing units. LoadEnergyData resets the shared state and then runs five loaders in
 * parallel. Three of them add per-source kWh or watt series to a concurrent bag, and the other two
 * fill the CO2e-factor and price series. Once all of them finish, the bag is grouped per producing
 * unit. The summed kWh is then multiplied by the factor and price series and summed per group
 * period. Any failure is logged rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Deedle;
using ALNEVIO.RSProduction.Data.Model;
using ALNEVIO.RSProduction.DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Utilities.Collections;

namespace ALNEVIO.RSProduction.Data.Client.Model {
    public partial class PowerCalculator : IPowerCalculator {
        private readonly RSEnvironment environment;
        private readonly RSLog log;
        private PowerResults data;
        /// <summary>
        /// A concurrent bag because three loader tasks add to it at the same time.
        /// </summary>
        private ConcurrentBag<ProducingUnitPowerData> powerSourceData;
        /// <summary>
        /// Written by its loader task and read only after Task.WaitAll. Its keys must match the kWh
        /// keys so the products in CalculateAndPrepareEnergyData line up.
        /// </summary>
        private Series<DateTime, double> co2efactorsSerie;
        private Series<DateTime, double> priceSerie;

        /// <summary>
        /// The log is taken from the environment once and kept for the lifetime of the calculator.
        /// </summary>
        public PowerCalculator(RSEnvironment environment) {
            this.environment = environment;
            log = environment.Log;
        }

        public PowerResults Data {
            get { return data; }
        }

        #region Energy
        public void LoadEnergyData(DateTime startDate, DateTime endDate, TimeSpan groupByPeriod, bool calculateDetails) {
            try {
                // Replaced before the tasks start, because the emission and price loaders write
                // their averages into this instance from their own threads.
                data = new PowerResults(){ Start = startDate, End = endDate};
                powerSourceData = new ConcurrentBag<ProducingUnitPowerData>();
                co2efactorsSerie = null;
                data.AverageCO2eFactor = 0;
                data.EmissonValues = new List<DataLogValue>();
                priceSerie = null;
                data.AverageCost = 0;
                data.CostValues = new List<DataLogValue>();


                var powerSources = environment.Model.GetItems(RSEntityTypes.PowerSource, true);
                var validatedSources = ValidatePowerSources(powerSources);
                // Sources are sampled hourly by default, or per minute when details are asked for.
                // The group period is applied only afterwards.
                var sample = TimeSpan.FromHours(1);
                if (calculateDetails) {
                    sample = TimeSpan.FromMinutes(1);
                }
                // The two kWh loaders divide the sources between them. A source with a Wh series
                // is read from that series, even if it also has a watt series. Only sources
                // without one derive kWh from their watt series. The watt loader takes every
                // source that has a watt series.
                var tasks = new[] {
                    Task.Run(() => LoadAndCalcWattHourData(startDate, endDate, ((IEnumerable<dynamic>)validatedSources).Where(x => x.WattHourSerie == null && x.WattSerie != null).Cast<IRSProxyItem>().ToList(), sample)),
                    Task.Run(() => LoadWattHourData(startDate, endDate, ((IEnumerable<dynamic>)validatedSources).Where(x => x.WattHourSerie != null).Cast<IRSProxyItem>().ToList(), sample)),
                    Task.Run(() => LoadWattData(startDate, endDate, validatedSources, groupByPeriod)),
                    Task.Run(() => LoadEmissionData(startDate, endDate, sample)),
                    Task.Run(() => LoadPriceData(startDate, endDate, sample))
                };
                // If any task faults, WaitAll throws an AggregateException. The catch below logs
                // it, and none of the later steps run.
                Task.WaitAll(tasks);
                // Runs only after WaitAll, because it reads the bag and both factor series.
                CalculateAndPrepareEnergyData(startDate, endDate, groupByPeriod);
                if (calculateDetails) {
                    LoadProductionIntervals(startDate, endDate);
                    CalculateArticleData(startDate, endDate);
                }
                
            } catch (Exception e) {
                // The exception is swallowed, so Data may hold a partly filled result after a
                // failure.
                log.UnhandledException(e, "LoadEnergyData");
            }
        }

        // Keeps the power sources that are linked to a producing unit.
        private List<IRSProxyItem> ValidatePowerSources(IEnumerable<IRSProxyItem> powerSources) {
            return powerSources.Where(x => ((dynamic)x).ProducingUnit != null).ToList();
        }

        // Wh readings are summed per sample period into kWh keyed at the period's end; a zero at
        // each period's start gives a period without readings a value.
        private void LoadWattHourData(DateTime startDate, DateTime endDate, List<IRSProxyItem> sources, TimeSpan sample) {
            foreach (dynamic source in sources) {
                DataLogSerie serie = source.WattHourSerie;
                // Readings sharing a timestamp are added together before the division by 1000
                // turns Wh into kWh. For example, 400 and 600 Wh at the same time give 1.0 kWh.
                var values = serie.GetValues(startDate, endDate)
                    .Concat(CreateEmptyList(startDate, endDate, sample))
                    .GroupBy(x => x.Time)
                    .Select(x => new DataLogValue(x.Key, x.Sum(y => y.Value) / 1000));
                var kWh = SumToTimePeriod(CreateTimeSerie(values), sample, Lookup.Exact);
                powerSourceData.Add(new ProducingUnitPowerData() { ProducingUnit = source.ProducingUnit, KiloWattHourValues = CreateValueList(kWh) });
            }
        }

        // A sample period's kWh is the watt in force in it times its hours / 1000.
        private void LoadAndCalcWattHourData(DateTime startDate, DateTime endDate, List<IRSProxyItem> sources, TimeSpan sample) {
            foreach (dynamic source in sources) {
                // With hourly samples, 3000 W in force gives 3000 × 1 / 1000 = 3 kWh per sample.
                // With minute samples it gives 3000 × (1/60) / 1000 = 0.05 kWh.
                var kWh = GetValuesInForce((DataLogSerie)source.WattSerie, startDate, endDate, sample) * sample.TotalHours / 1000;
                powerSourceData.Add(new ProducingUnitPowerData() { ProducingUnit = source.ProducingUnit, KiloWattHourValues = CreateValueList(kWh) });
            }
        }

        // A source's power per period is the watt in force in it.
        private void LoadWattData(DateTime startDate, DateTime endDate, List<IRSProxyItem> sources, TimeSpan groupByPeriod) {
            foreach (dynamic source in sources.Where(x => ((dynamic)x).WattSerie != null)) {
                var watt = GetValuesInForce((DataLogSerie)source.WattSerie, startDate, endDate, groupByPeriod);
                powerSourceData.Add(new ProducingUnitPowerData() { ProducingUnit = source.ProducingUnit, WattValues = CreateValueList(watt) });
            }
        }

        private void LoadEmissionData(DateTime startDate, DateTime endDate, TimeSpan sample) {
            co2efactorsSerie = GetValuesInForce(environment.CO2eFactorSerie, startDate, endDate, sample);
            // A plain mean over the sample periods, not weighted by energy.
            data.AverageCO2eFactor = co2efactorsSerie.Mean();
        }

        private void LoadPriceData(DateTime startDate, DateTime endDate, TimeSpan sample) {
            priceSerie = GetValuesInForce(environment.PriceSerie, startDate, endDate, sample);
            data.AverageCost = priceSerie.Mean();
        }

        // The reading in force at each period's start (0 before the first), keyed at its end.
        private Series<DateTime, double> GetValuesInForce(DataLogSerie serie, DateTime startDate, DateTime endDate, TimeSpan period) {
            // Readings are fetched from DateTime.MinValue so that a value set before startDate can
            // still be in force during the first period.
            var series = CreateTimeSerie(serie.GetValues(DateTime.MinValue, endDate));
            // With hourly periods from 00:00, a reading of 500 at 23:30 the day before and one of
            // 800 at 00:40 give 500 keyed at 01:00 and 800 keyed at 02:00. If there is no reading
            // at or before a period's start, OrDefault gives 0.
            return CreateEmptyList(startDate, endDate, period)
                .Select(x => KeyValue.Create(x.Time + period, series.TryGet(x.Time, Lookup.ExactOrSmaller).OrDefault(0)))
                .ToSeries();
        }

        // Sums the sources' values per producing unit, then all units' CO2e and cost per period.
        private void CalculateAndPrepareEnergyData(DateTime startDate, DateTime endDate, TimeSpan groupByPeriod) {
            // Each unit's Wh-based, watt-derived and watt lists are merged here. SumByTime skips
            // the null list that each kind of entry leaves unset.
            data.ProducingUnitData = powerSourceData.GroupBy(x => x.ProducingUnit)
                .Select(x => new ProducingUnitPowerData() {
                    ProducingUnit = x.Key,
                    KiloWattHourValues = SumByTime(x.Select(y => y.KiloWattHourValues)),
                    WattValues = SumByTime(x.Select(y => y.WattValues))
                })
                .ToList();
            // All units' kWh are added together per sample time before pricing, so emissions and
            // cost are totals across all units.
            var kWh = CreateTimeSerie(SumByTime(data.ProducingUnitData.Select(x => x.KiloWattHourValues)));
            // Each sample's kWh is multiplied by the factor in force for that sample, and the
            // products are then summed into group periods.
            data.EmissonValues = SumPerPeriod(kWh * co2efactorsSerie, startDate, groupByPeriod);
            data.CostValues = SumPerPeriod(kWh * priceSerie, startDate, groupByPeriod);
            CalculateStopData(startDate, endDate);
        }

        /// <summary>
        /// Must run after CalculateAndPrepareEnergyData, which builds the ProducingUnitData list
        /// this loop walks.
        /// </summary>
        private void LoadProductionIntervals(DateTime startDate, DateTime endDate) {
            foreach (var unit in data.ProducingUnitData) {
                unit.OEEIntervals = PreparedIntervalDataItem.GetPreparedIntervals(unit.ProducingUnit, startDate, endDate);
            }
        }

        private static List<DataLogValue> SumByTime(IEnumerable<List<DataLogValue>> lists) {
            // Null lists are dropped, values at equal times are added, and the result is sorted by
            // time.
            return lists.Where(x => x != null).SelectMany(x => x).GroupBy(x => x.Time).OrderBy(x => x.Key)
                .Select(x => new DataLogValue(x.Key, x.Sum(y => y.Value))).ToList();
        }

        // Sums values keyed at their period's end into the periods they end, keyed at the end.
        private static List<DataLogValue> SumPerPeriod(Series<DateTime, double> series, DateTime startDate, TimeSpan period) {
            // Each key is rounded up to a period end. With a start of 00:00 and a one-hour period,
            // 00:30 and 01:00 both map to 01:00, while 01:01 maps to 02:00. A key equal to
            // startDate maps to startDate itself.
            return series.Observations.GroupBy(x => startDate + period * Math.Ceiling((x.Key - startDate) / period))
                .Select(x => new DataLogValue(x.Key, x.Sum(y => y.Value))).ToList();
        }

        private static List<DataLogValue> CreateValueList(Series<DateTime, double> series) {
            return series.Observations.Select(x => new DataLogValue(x.Key, x.Value)).ToList();
        }

        private static List<DateTime> GenerateTimeGroups(DateTime start, DateTime end, TimeSpan period) {
            return CreateEmptyList(start, end.AddTicks(1), period).Select(x => x.Time).ToList();
        }
        #endregion
    }
}
