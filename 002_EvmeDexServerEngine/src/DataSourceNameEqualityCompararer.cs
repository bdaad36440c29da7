using System;
using System.Collections.Generic;

namespace EvmeDex.Server.Engine
{
    /// <summary>
    /// Compares data source names without regard to case.
    /// </summary>
    public class DataSourceNameEqualityCompararer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(string obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
        }
    }
}
