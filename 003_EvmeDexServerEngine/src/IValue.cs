/*
 * Contract for values: kind, answered state and XML output, plus conversion and comparison.
 */
using System;
using System.Xml;

namespace EvmeDex.Server.Engine
{
    public interface IValue : IConvertible, IComparable
    {
        ValueType Type { get; }

        bool IsAnswered { get; }

        void WriteXml(XmlWriter writer, bool userModifiable);
    }
}
