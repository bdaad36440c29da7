/*
 * Static trace hooks for text lines and for focus on a dialog item node; both methods have empty
 * bodies.
 */
using EvmeDex.Server.Engine;
using EvmeDex.Server.Dialog;


namespace EvmeDex.Server.Dialog
{
    public static class TraceHelper
    {
        private static int s_counter = 1;

        public static void WriteLine(string text)
        {
        }

        public static void Focus(DialogItemNode dialogItemNode, string label)
        {
        }
    }
}
