// Stand-in for the framework's entity types and proxy items: an item holds named values, read
// dynamically; a name never set reads as null.
using System.Collections.Generic;
using System.Dynamic;

namespace ALNEVIO.RSProduction.DataRepositoryShared
{
	public enum RSEntityTypes
	{
		PowerSource,
		RSArticleUsage,
		RSOrderWorkTime
	}
}

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
	public interface IRSProxyItem
	{
	}

	public class RSProxyItem : DynamicObject, IRSProxyItem
	{
		private readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public object this[string name]
		{
			get { return this.values.GetValueOrDefault(name); }
			set { this.values[name] = value; }
		}

		public override bool TryGetMember(GetMemberBinder binder, out object result)
		{
			result = this[binder.Name];
			return true;
		}
	}
}
