/*
 * Records where a node sits as a list of names from the root down: a variable name for ordinary
 * nodes and an iteration id for iteration nodes, plus one index per iteration level. The
 * constructor recurses up to the root first, sizes the storage there, then appends entries on the
 * way back down. FindNode replays the list from a root node, taking repeat positions from the
 * index array. Equality and hashing use only the names and the template name, never the indices.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace EvmeDex.Server.Engine
{
	public class InterviewNodePath
	{
    private List<string> _path;
    private int[] _indices;
    /// <summary>
    /// A value of 0 means the hash is not yet computed, so a path whose XOR comes out 0 is
    /// recomputed on every call.
    /// </summary>
    private int _hash;
    public Template _template;

    public InterviewNodePath(BaseInterviewNode node)
    {
      if (node == null)
        throw new ArgumentNullException("node");

      _hash = 0;
      _template = node is InterviewNode ? ((InterviewNode) node).TemplateOfOrigin : null;

      // For a root node _path stays null, which makes IsEmpty true.
      if (node.Type != InterviewNodeType.Root)
        BuildPath(node, 0, 0);
    }

    public IList<string> Path { get { return _path; } }

    public int[] Indices { get { return _indices; } }

    public bool IsEmpty { get { return _path == null; } }

    public string DialogName
    {
      get
      {
        int i = _path.Count;
        int x;
        // Skips trailing numeric entries, which are iteration ids, to reach the nearest name; for
        // ["Dlg","3"] it returns "Dlg".
        while (i > 0 && int.TryParse(_path[--i], out x)) { }

        if (i < 0)
          throw new InvalidOperationException("Attempt to retrieve the Dialog Name from an invalid Interview Location object.");

        return _path[i];
      }
    }

    public BaseInterviewNode FindNode(RootNode rootNode, bool returnClosestIfNotFound)
    {
      if (rootNode == null)
        throw new ArgumentNullException("rootNode");

      return FollowPath(0, 0, rootNode, returnClosestIfNotFound);
    }

    internal void OffsetIndex(int offsetAmount, int repeatLevel) { _indices[repeatLevel] += offsetAmount; }

    private BaseInterviewNode FollowPath(int currentPathItem, int repeatDepth, BaseInterviewNode outlineNode, bool returnClosestIfNotFound)
    {
      if (outlineNode == null || _path == null || currentPathItem == _path.Count)
        return outlineNode;

      int num;
      string name = _path[currentPathItem];
      if (int.TryParse(name, out num))
      {
        // A numeric entry only marks a repeat level; the child position comes from _indices, not
        // from the entry itself.
        num = _indices[repeatDepth];
        int count = outlineNode.Children.Count;
        if (count == 0)
          throw new InvalidOperationException("Encountered a repeat node with zero iterations.");

        // A position past the last iteration gives null, or the last iteration when the closest
        // match is asked for.
        if (num >= count)
        {
          if (!returnClosestIfNotFound)
            return null;
          return outlineNode.Children[count - 1];
        }
        return FollowPath(++currentPathItem, ++repeatDepth, outlineNode.Children[num], returnClosestIfNotFound);
      }
      return FollowPath(++currentPathItem, repeatDepth, outlineNode.Children[name, _template], returnClosestIfNotFound);
    }

    private void BuildPath(BaseInterviewNode node, int depth, int rptDepth)
    {
      if (node.Type == InterviewNodeType.Root)
      {
        // At the root, depth and rptDepth equal the totals, so the list and index array are sized
        // before any entry is added.
        _path = new List<string>(depth);
        _indices = new int[rptDepth];
        return;
      }

      BuildPath(node.Parent, depth + 1, node.Type == InterviewNodeType.Iteration ? rptDepth + 1 : rptDepth);

      string name;
      if (node.Type == InterviewNodeType.Iteration)
      {
        IterationNode itnode = node as IterationNode;
        // rptDepth counts the iteration levels below this node, so this gives its level from the
        // root. With two levels, the outer iteration gets 2-1-1=0 and the inner gets 2-0-1=1.
        int index = _indices.Length - rptDepth - 1;
        if (index < itnode.Indices.Length)
          _indices[index] = itnode.Indices[index];
        else
          _indices[index] = 0;

        name = itnode.IterationId.ToString();
      }
      else
        name = (node as InterviewNode).Variable.Name;

      _path.Add(name);
    }

    public override bool Equals(object obj)
    {
      InterviewNodePath otherLocation = obj as InterviewNodePath;
      if (otherLocation == null)
        return base.Equals(obj);

      // Comparing hashes first rejects most mismatches before walking the list.
      if (otherLocation.GetHashCode() != GetHashCode())
        return false;

      if (otherLocation.IsEmpty || IsEmpty)
        return otherLocation.IsEmpty && IsEmpty;

      if (otherLocation._path.Count != _path.Count)
        return false;

      for (int i = 0; i < _path.Count; i++)
      { 
        if (otherLocation._path[i] != _path[i])
          return false;
      }
      return true;
    }

    public override int GetHashCode()
    {
      if (_hash == 0 && _path != null)
      {
        for (int i = 0; i < _path.Count; i++)
          _hash ^= _path[i].GetHashCode();

        if (_template != null)
          _hash ^= _template.Name.GetHashCode();
      }
      return _hash;
    }
  }
}
