using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Deedle;
using Library.DataRepositoryShared;
using Library.DataRepositoryShared.RSCalc;
using Library.URL;
using ALNEVIO.RSProduction.Data.Model;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.UI.Model;

namespace ALNEVIO.RSProduction.Data.Client.Model {
    public partial class PowerCalculator : IPowerCalculator {
        #region Energy
        /// <summary>
        /// Recomputes all energy results for the span, discarding previous results; detail mode
        /// adds per-run and per-article breakdowns. Exceptions are logged, not rethrown, so callers
        /// may see partially filled results.
        /// </summary>
        public void LoadEnergyData(DateTime startDate, DateTime endDate, TimeSpan groupByPeriod, bool calculateDetails) {
            try {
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
                // Detail mode samples at one minute, so a one-day span yields 1440 points per
                // series instead of 24.
                var sample = TimeSpan.FromHours(1);
                if (calculateDetails) {
                    sample = TimeSpan.FromMinutes(1);
                }
                // Sources with a watt-hour series are loaded directly; those with only a watt
                // series have watt-hours computed; sources with neither are skipped by both.
                var tasks = new[] {
                    Task.Run(() => LoadAndCalcWattHourData(startDate, endDate, ((IEnumerable<dynamic>)validatedSources).Where(x => x.WattHourSerie == null && x.WattSerie != null).Cast<IRSProxyItem>().ToList(), sample)),
                    Task.Run(() => LoadWattHourData(startDate, endDate, ((IEnumerable<dynamic>)validatedSources).Where(x => x.WattHourSerie != null).Cast<IRSProxyItem>().ToList(), sample)),
                    Task.Run(() => LoadWattData(startDate, endDate, validatedSources, groupByPeriod)),
                    Task.Run(() => LoadEmissionData(startDate, endDate, sample)),
                    Task.Run(() => LoadPriceData(startDate, endDate, sample))
                };
                // All five loads must finish before combining, since the calculation reads the
                // shared fields they fill.
                Task.WaitAll(tasks);
                CalculateAndPrepareEnergyData(startDate, endDate, groupByPeriod);
                // Production and article breakdowns rely on the combined energy figures computed
                // just above.
                if (calculateDetails) {
                    LoadProductionIntervals(startDate, endDate);
                    CalculateArticleData(startDate, endDate);
                }
                
            } catch (Exception e) {
                log.UnhandledException(e, "LoadEnergyData");
            }
        }
        #endregion
    }
}
