/*
 * Common view of dialog items: name, item type and a settable parent Dialog.
 */
using System;

namespace EvmeDex.Server.Engine
{
    public interface IDialogItem
    {
        string Name { get; }
        DialogItemType Type { get; }
        Dialog Parent { get; set; }
    }
}
