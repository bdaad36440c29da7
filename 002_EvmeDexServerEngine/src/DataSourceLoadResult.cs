/*
 * Bundles the outcome of loading a data source: the dialog item nodes it mapped, its raw rows, and
 * any exception it raised.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EvmeDex.Server.Engine {
    public class DataSourceLoadResult {
        public DataSourceLoadResult(IEnumerable<DialogItemNode> mappedNodes, IList dataSourceRows, System.Exception error) {
            // ToList copies the sequence into a new list, so later changes to the source are not
            // seen; a null sequence throws here.
            MappedNodes = mappedNodes.ToList();
            DataSourceRows = dataSourceRows;
            Error = error;
        }

        public List<DialogItemNode> MappedNodes { get; private set; }
        public IList DataSourceRows { get; private set; }
        public System.Exception Error { get; private set; }
    }
}
