/*
 * Reads and writes a row's IValue values by source field name.
 */
namespace EvmeDex.Server.Engine
{
    public interface IDataSourceRow
    {
        IValue this[string sourceFieldName] { get;set;}
    }
}
