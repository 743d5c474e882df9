// Stand-in for the framework's environment, its model of items and its log: it holds what the
// caller puts in and answers from that.
using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Data.Model;
using ALNEVIO.RSProduction.DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
	public class RSEnvironment
	{
		public RSModel Model { get; } = new RSModel();
		public DataLogSerie CO2eFactorSerie { get; } = new DataLogSerie();
		public DataLogSerie PriceSerie { get; } = new DataLogSerie();
		public RSLog Log { get; } = new RSLog();
	}

	public class RSLog
	{
		public void UnhandledException(Exception exception, string place)
		{
			Console.Error.WriteLine(place + ": " + exception);
		}
	}
}

namespace ALNEVIO.RSProduction.Data.Model
{
	public class RSModel : List<RSProxyItem>
	{
		// The items of the type that were added; the options are ignored.
		public IEnumerable<IRSProxyItem> GetItems(RSEntityTypes type, params bool[] options)
		{
			return this.Where(x => Equals(x["EntityTypeID"], type)).ToList();
		}
	}
}
