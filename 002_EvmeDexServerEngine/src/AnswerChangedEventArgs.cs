/*
 * Carries the name of a variable whose answer changed, the index array for the changed repeated
 * value, and the kind of change, all exposed through read-only properties.
 */
using System;

namespace EvmeDex.Server.Engine
{
  public class AnswerChangedEventArgs : EventArgs
  {
    private string _variableName;
    private int[] _indices;
    private ValueChangeType _changeType;

    public string VariableName { get { return _variableName; } }
    public int[] Indices { get { return _indices; } }
    public ValueChangeType ChangeType { get { return _changeType; } }

    public AnswerChangedEventArgs(string variableName, int[] indices, ValueChangeType changeType)
    {
      _variableName = variableName;
      _indices = indices;
      _changeType = changeType;
    }
  }
}
