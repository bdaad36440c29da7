/*
 * Holds a data source's id, name and type, each set once by the constructor and read-only
 * afterward.
 */
namespace EvmeDex.Server.Engine
{
	public class DataSource
	{
		public DataSource(string id, string name, DataSourceType type) {
			this.Id = id;
			this.Name = name;
			this.Type = type;
		}
		public string Id { get; private set; }
		public string Name { get; private set; }
		public DataSourceType Type { get; private set; }
	}
}
