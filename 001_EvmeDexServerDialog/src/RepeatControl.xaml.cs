using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
    /// <summary>
    /// This control implements the repeat node control.
    /// </summary>
	public partial class RepeatControl : UserControl, IInterviewNodeControl
    {
        private RepeatNode _repeatNode;

        /// <summary>
        /// This constructor is the one that should be called to create one of these.
        /// </summary>
        /// <param name="repeatNode"></param>
        public RepeatControl(RepeatNode repeatNode)
        {
            InitializeComponent();
            _repeatNode = repeatNode;
        }

        /// <summary>
        /// Clean up when we're done.
        /// </summary>
        public void Dispose()
        {
            // Call the virtual method that derived classes should override to take care of cleanup...
            Dispose(true);

            //  This object will be cleaned up by the Dispose method. Therefore, you should call  GC.SupressFinalize
            //  to take this object off the finalization queue and prevent finalization code for this object from executing a second time...
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reconciles the grid's rows and children with the repeat node's iterations by ID, reusing
        /// existing controls, removing stale ones and inserting new ones so that child index and
        /// grid row stay equal.
        /// </summary>
        public void Update(bool forceUpdate)
        {
            // Only update if we're forced to do so or if our update flags indicate we need to...
            if (forceUpdate || ((_repeatNode.UpdateFlags & DialogUpdateFlags.ChildCount) == DialogUpdateFlags.ChildCount) || ((_repeatNode.DescendantUpdateflags & DialogUpdateFlags.DialogRelated) != 0))
            {
                // Grab dialog spacing from the theme resources and zero-out the bottom margin...
                Thickness margin = (Thickness)Application.Current.Resources["InterDialogSpacing"];
                // Controls are spaced by their top margin only; the first control also gets a zero
                // top, so the block adds no outer spacing.
                margin.Bottom = 0;

                // Loop through the list of child interview nodes (these will all be iteration nodes)...
                int index = 0;
                IterationNode childNode;
                DialogContentControl control;
                for (; index < _repeatNode.Children.Count; index++)
                {
                    // Grab the child node...
                    childNode = _repeatNode.Children[index] as IterationNode;

                    // Setup place holder...
                    control = null;

                    // If it wasn't newly created in this update...
                    if ((childNode.UpdateFlags & DialogUpdateFlags.NewlyAdded) != DialogUpdateFlags.NewlyAdded)
                    {
                        // See if the element has already been added by looking throughout the layout root's children
                        // for a control with the same ID...
                        int childIndex = index;
                        // Scans forward from the current slot only; controls before index have
                        // already been matched to earlier iterations.
                        for (; childIndex < LayoutRoot.Children.Count && (LayoutRoot.Children[childIndex] as IInterviewNodeControl).InterviewNode.ID != childNode.ID; childIndex++) ;

                        // If we found it...
                        if (childIndex < LayoutRoot.Children.Count)
                        {
                            // Remove all controls up to the found child...
                            for (int aheadOfChild = index; aheadOfChild < childIndex; aheadOfChild++)
                            {
                                // Always removes at index, since each removal shifts the following
                                // controls down by one slot.
                                RemoveIteration(index);
                            }

                            // If the iteration is a hidden new node, we have to remove the control...
                            if (childNode.IsHiddenNew)
                            {
                                // Hidden-new iterations get no control, so a matched one is
                                // removed and the slot is left for the next iteration.
                                RemoveIteration(index);
                            }
                            // Otherwise it's safe to update it, so do so...
                            else
                            {
                                control = LayoutRoot.Children[index] as DialogContentControl;
                                // Row is set again because earlier insertions or removals may have
                                // moved this control.
                                control.SetValue(Grid.RowProperty, index);
                                control.Update(false);
                            }
                        }
                    }

                    // If the iteration is not a hidden new node, we have to ensure the control gets set up...
                    if (!childNode.IsHiddenNew)
                    {
                        // If we didn't have an existing control, we have to insert a new row definition and a new control...
                        if (control == null)
                        {
                            // Create/insert row...
                            LayoutRoot.RowDefinitions.Insert(index, new RowDefinition() { Height = GridLength.Auto });

                            // Create content control...
                            control = new DialogContentControl(childNode, true);
                            control.SetValue(Grid.RowProperty, index); control.SetValue(Grid.ColumnProperty, 0);
                            // Row definition and child are inserted at the same index so the two
                            // collections stay the same length.
                            LayoutRoot.Children.Insert(index, control);

                            // Listen for navigation keypresses and resource updates...
                            control.NavigationKeyPress += new EventHandler<KeyEventArgs>(dialogContentControl_NavigationKeyPress);
                            control.ResourceUpdate += new EventHandler<ResourceUpdateEventArgs>(dialogContentControl_ResourceUpdate);

                            // Force an update of the new control...
                            control.Update(true);
                        }

                        // If this is the first child, make sure we have the correct top spacing...
                        if (index == 0)
                        {
                            Thickness newMargin = margin;
                            newMargin.Top = 0;
                            control.Margin = newMargin;
                        }
                        else
                        {
                            control.Margin = margin;
                        }
                    }
                }

                // Cleanup any extra rows we find hanging out at the end...
                for (; index < LayoutRoot.Children.Count; RemoveIteration(index));

                // Loop through repeat node's children in reverse order, setting any necessary add buttons along the way...
                for (index = _repeatNode.Children.Count - 1; index >= 0; index--)
                {
                    childNode = _repeatNode.Children[index] as IterationNode;

                    // If the iteration has an add button and it's not a hidden new node...
                    if (childNode.DisplayAddButton && !childNode.IsHiddenNew)
                    {
                        // Try to find the existing control and update its add button state...
                        control = LayoutRoot.Children[index] as DialogContentControl;
                        // The add button is forced to refresh for a new iteration as well as on a
                        // forced update.
                        control.UpdateAddButton(forceUpdate || ((childNode.UpdateFlags & DialogUpdateFlags.NewlyAdded) == DialogUpdateFlags.NewlyAdded));
                    }
                }
            }
        }

        public event EventHandler<KeyEventArgs> NavigationKeyPress;
        private void FireNavigationKeyPress(KeyEventArgs e)
        {
            if (NavigationKeyPress != null)
            {
                NavigationKeyPress(this, e);
            }
        }

        public event EventHandler<ResourceUpdateEventArgs> ResourceUpdate;
        protected void FireResourceUpdate(ResourceUpdateEventArgs e)
        {
            if (ResourceUpdate != null)
            {
                ResourceUpdate(this, e);
            }
        }

        public InterviewNode InterviewNode
        {
            get { return _repeatNode; }
        }

        /// <summary>
        /// Removing from the front one at a time unhooks and disposes every child and keeps rows
        /// and children paired.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disable the control so no new interactions are allowed...
                IsEnabled = false;

                // Cleanup children...
                while(LayoutRoot.Children.Count > 0)
                {
                    RemoveIteration(0);
                }
            }
        }

        private void RemoveIteration(int index)
        {
            // Grab control...
            DialogContentControl control = LayoutRoot.Children[index] as DialogContentControl;

            // Unsubscribe from events...
            control.NavigationKeyPress -= new EventHandler<KeyEventArgs>(dialogContentControl_NavigationKeyPress);
            // Unsubscribing with new delegate instances works because delegates to the same method
            // on the same target compare equal.
            control.ResourceUpdate -= new EventHandler<ResourceUpdateEventArgs>(dialogContentControl_ResourceUpdate);

            // Dispose and remove...
            control.Dispose();
            // Rows and children are removed together so row numbers stay aligned.
            LayoutRoot.RowDefinitions.RemoveAt(index);
            LayoutRoot.Children.RemoveAt(index);
        }

        void dialogContentControl_NavigationKeyPress(object sender, KeyEventArgs e)
        {
            FireNavigationKeyPress(e);
        }

        void dialogContentControl_ResourceUpdate(object sender, ResourceUpdateEventArgs e)
        {
            FireResourceUpdate(e);
        }
    }
}
