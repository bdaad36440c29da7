/*
 * An ordered list of dialog item nodes that can also be looked up by item name. Nodes are created
 * by Add, each taking the list position it lands at, so position and name lookups agree. Update
 * and ClearUpdateFlags pass through to every node in order, and Update ORs their flags together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvmeDex.Server.Engine {
    public class DialogItemNodeList : IEnumerable<DialogItemNode> {
        private List<DialogItemNode> _itemNodes;

        // So we can easily look up a dialog item node by its name.
        private Dictionary<string, DialogItemNode> _itemIndex;

        public DialogItemNodeList (int capacity) {
            _itemNodes = new List<DialogItemNode> (capacity);
            _itemIndex = new Dictionary<string, DialogItemNode> (capacity);
        }

        /// <summary>
        /// The result is the bitwise OR of every node's Update flags, so it is None only if every
        /// node reports None; each node is still updated even after a flag is found.
        /// </summary>
        public DialogUpdateFlags Update() {
            DialogUpdateFlags flags = DialogUpdateFlags.None;
            foreach (DialogItemNode itemNode in _itemNodes) {
                flags |= itemNode.Update();
            }
            return flags;
        }

        public void ClearUpdateFlags() {
            foreach (DialogItemNode itemNode in _itemNodes) {
                itemNode.ClearUpdateFlags();
            }
        }

        public DialogItemNode this[int index] {
            get { return _itemNodes[index]; }
        }

        /// <summary>
        /// An unknown name throws KeyNotFoundException instead of returning null.
        /// </summary>
        public DialogItemNode this[string itemName] {
            get { return _itemIndex[itemName]; }
        }

        public int Count {
            get { return _itemNodes.Count; }
        }

        /// <summary>
        /// The node is given its list position (Count before adding), so this[int] on that value
        /// returns it.
        /// </summary>
        internal void Add (string name, InterviewNode parent, int varListIndex) {
            DialogItemNode itemNode = new DialogItemNode (parent, _itemNodes.Count, varListIndex);
            _itemNodes.Add (itemNode);
            // A repeated name is allowed only when the new node's item is a DialogElement. In that
            // case the name index keeps pointing at the first node with that name, while the new
            // node is reachable only by position.
            if (_itemIndex.ContainsKey (name)) {
                if (!(itemNode.DialogItem is DialogElement)) {
                    throw new ArgumentException ("DialogItem already in collection");
                }
            } else {
                _itemIndex.Add (name, itemNode);
            }
        }

        /// <summary>
        /// For a name shared by several DialogElement nodes, this returns the position of the first
        /// one; an unknown name throws KeyNotFoundException.
        /// </summary>
        internal int IndexOfName(string itemName) {
            return _itemNodes.IndexOf (_itemIndex[itemName]);
        }

        public IEnumerator<DialogItemNode> GetEnumerator() {
            return _itemNodes.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return _itemNodes.GetEnumerator();
        }
    }
}
