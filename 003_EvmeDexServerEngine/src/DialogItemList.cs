/*
 * Wraps a list of dialog items with a name-to-position dictionary, so items can be found by name
 * in constant time as well as by position or reference. The constructor builds the index once from
 * the list it is given, so later changes to that list are not reflected in the dictionary. Name
 * lookups go through IndexOf, and the recursive Contains walks child dialogs through their
 * VariableList.
 */
using System.Collections;
using System.Collections.Generic;

namespace EvmeDex.Server.Engine
{
    public class DialogItemList : IEnumerable<IDialogItem>
    {
        private List<IDialogItem> _list;
        /// <summary>
        /// Maps each item's Name to its position in _list; if two items share a name, the later
        /// index wins, because the loop overwrites the earlier entry.
        /// </summary>
        private Dictionary<string, int> _listIndex;

        public DialogItemList(List<IDialogItem> list)
        {
            _list = list;
            _listIndex = new Dictionary<string, int>(list.Count);
            for (int i = 0; i < _list.Count; i++)
                _listIndex[_list[i].Name] = i;
        }

        public int IndexOf(string itemName)
        {
            int index;
            if (_listIndex.TryGetValue(itemName, out index))
                return index;
            return -1;
        }

        public IDialogItem this[string itemName]
        {
            get
            {
                // A missing name makes IndexOf return -1, which is turned here into a
                // KeyNotFoundException.
                int index = this.IndexOf(itemName);
                if (index < 0)
                    throw new KeyNotFoundException();
                return _list[index];
            }
        }

        public bool Contains(string itemName)
        {
            return _listIndex.ContainsKey(itemName);
        }

        public bool Contains(string itemName, bool recurse)
        {
            if (recurse)
                return Contains(itemName, recurse, null);
            return Contains(itemName);
        }

        /// <summary>
        /// The excluded child name is passed down unchanged, so it is skipped at every depth;
        /// children are searched with recurse true, so the search reaches all nested Dialog items.
        /// </summary>
        public bool Contains(string itemName, bool recurse, string dontBotherRecursingToThisChild)
        {
            if (_listIndex.ContainsKey(itemName))
                return true; // if the item is in this dialog, who cares if it's in any of its children.

            // if the item isn't in this dialog, but we're supposed to search children too, first try the child dialogs.
            if (recurse)
                foreach (IDialogItem item in _list)
                    if (item.Type == DialogItemType.Dialog && item.Name != dontBotherRecursingToThisChild && ((Dialog)item).VariableList.Contains(itemName, true, dontBotherRecursingToThisChild))
                        return true;

            return false;
        }

        public int IndexOf(IDialogItem item)
        {
            return _list.IndexOf(item);
        }

        public IDialogItem this[int index]
        {
            get
            {
                if (index < 0 || index >= _list.Count)
                    throw new System.IndexOutOfRangeException();
                return _list[index];
            }
        }

        public bool Contains(IDialogItem item)
        {
            return _list.Contains(item);
        }

        public int Count { get { return _list.Count; } }

        #region IEnumerable Members

        public IEnumerator<IDialogItem> GetEnumerator()
        {
            return _list.GetEnumerator();

        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        #endregion
    }
}
