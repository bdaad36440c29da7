/*
 * Decides, for one iteration of a RepeatNode, whether each repeat-table command is enabled, which
 * sprite shows it, and what running it does to the node. The three methods switch over the same
 * Command values and take the same iteration index. The enabled flag from IsRepeatCommandEnabled
 * is the form GetRepeatCommandImage takes to pick an enabled or disabled image.
 * ExecuteRepeatCommand makes no enabled check of its own, so the bounds on moves and deletes come
 * only from IsRepeatCommandEnabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Ink;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
    internal static class CommandHandler
    { 
        #region public methods

        /// <summary>
        /// Determines if the specified command is enabled for the specified iteration
        /// </summary>
        internal static bool IsRepeatCommandEnabled(Command command, RepeatNode repeatNode, int iterationNumber)
        {
            // Starts disabled, so the default branch and any command without a case report false.
            var isEnabled = false;
            switch (command)
            {
                case Command.AddIteration:
                    isEnabled = repeatNode.AddingIterationsIsEnabled;
                    break;
                case Command.EditIteration:
                    isEnabled = true; //edit button is enabled for all iterations
                    break;
                case Command.InsertIteration:
                    isEnabled = repeatNode.AddingIterationsIsEnabled;
                    break;
                case Command.DeleteIteration:
                    // Only this case indexes the children: iterationNumber must be a valid index
                    // into repeatNode.Children, and that child must be an IterationNode or the
                    // cast throws.
                    isEnabled = ((IterationNode)repeatNode.Children[iterationNumber]).DeleteIsEnabled;
                    break;
                case Command.MoveIterationUp:
                    // Index 0 is already first, so it can never move up; every move also needs a
                    // user-extendible repeat.
                    isEnabled = (iterationNumber > 0 && repeatNode.UserExtendible);
                    break;
                case Command.MoveIterationDown:
                    // Bounded by answered iterations rather than by all children: with
                    // AnsweredIterationCount 3, indices 0 and 1 can move down while index 2
                    // cannot.
                    isEnabled = (iterationNumber < repeatNode.AnsweredIterationCount - 1 && repeatNode.UserExtendible);
                    break;
                case Command.SelectFromAnswerSource:
                    isEnabled = true;
                    break;
                default:
                    break;
            }
            return isEnabled;
        }

        /// <summary>
        /// Returns the image for the given repeat command in its current state
        /// </summary>
        internal static ImageSource GetRepeatCommandImage(Command command, bool isEnabled)
        {
            // Each command always maps to one sprite name; only the enabled or disabled state
            // varies.
            ImageState imageState = isEnabled ? ImageState.Enabled : ImageState.Disabled;

            switch (command)
            {
                case Command.AddIteration:
                    return SpriteCache.GetImage("hd-adit", imageState);
                case Command.EditIteration:
                    return SpriteCache.GetImage("hd-sser", imageState);
                case Command.InsertIteration:
                    return SpriteCache.GetImage("hd-ssir", imageState);
                case Command.DeleteIteration:
                    return SpriteCache.GetImage("hd-ssdr", imageState);
                case Command.MoveIterationUp:
                    return SpriteCache.GetImage("hd-mov-u", imageState);
                case Command.MoveIterationDown:
                    return SpriteCache.GetImage("hd-mov-d", imageState);
                case Command.SelectFromAnswerSource:
                    return SpriteCache.GetImage("hd-selbtn", imageState);
                // Commands without an image get null, so callers must allow for no image.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Executes the given repeat command for the specified iteration
        /// </summary>
        internal static void ExecuteRepeatCommand(Command command, RepeatNode repeatNode, int iterationNumber)
        {
            switch (command)
            {
                case Command.AddIteration:
                    // AddIteration reports failure by returning false; the user then sees the
                    // node's localized err_cantadd text.
                    if (!repeatNode.AddIteration())
                        Engine.Engine.Alert(repeatNode.GetResourceString("err_cantadd"));
                    break;

                case Command.EditIteration:
                    // Passes an empty string and a callback; the callback alerts only when proceed
                    // is false, so a successful edit shows nothing.
                    repeatNode.EditIteration(iterationNumber, "", (bool proceed, string message) =>
                                                                    {
                                                                        if (!proceed)
                                                                            Engine.Engine.Alert(message);
                                                                    });
                    break;

                case Command.InsertIteration:
                    repeatNode.InsertIteration(iterationNumber);
                    break;

                case Command.DeleteIteration:
                    repeatNode.DeleteIteration(iterationNumber);
                    break;

                case Command.MoveIterationUp:
                    // Moves to the previous index; index 0 is excluded only by
                    // IsRepeatCommandEnabled, not here.
                    repeatNode.MoveIteration(iterationNumber, iterationNumber - 1);
                    break;

                case Command.MoveIterationDown:
                    // Moves to the next index, which IsRepeatCommandEnabled keeps below the
                    // answered iteration count.
                    repeatNode.MoveIteration(iterationNumber, iterationNumber + 1);
                    break;

            }
        }
        #endregion

    }
}
