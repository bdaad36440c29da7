using System;

namespace EvmeDex.Server.Engine
{
    /// <summary>
    /// Name and address of a data source, as handed over by the page.
    /// </summary>
    public class DataSourceAddress
    {
        /// <summary>
        /// Name of the data source.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Address the data source is loaded from.
        /// </summary>
        public string Address
        {
            get;
            set;
        }
    }
}
