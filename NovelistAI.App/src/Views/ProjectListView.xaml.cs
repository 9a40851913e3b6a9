/*
 * Code-behind for a list view that keeps the selected item visible and hands mouse-wheel scrolling
 * on to outer containers. The selection handler scrolls the new item into view. The wheel handler
 * finds the list's inner ScrollViewer with a depth-first visual-tree search. When that viewer is
 * already at its top or bottom edge, or has nothing to scroll, the handler swallows the preview
 * event and raises a fresh MouseWheel event from the list itself, so it bubbles to the parent
 * scroller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NovelistAI.App.Views
{
    public partial class ProjectListView : UserControl
    {
        public ProjectListView() => InitializeComponent();

        private void ProjectListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox listBox && listBox.SelectedItem != null)
            {
                listBox.ScrollIntoView(listBox.SelectedItem);
            }
        }

        private void ListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ListBox listBox) return;
            
            var scrollViewer = FindVisualChild<ScrollViewer>(listBox);
            if (scrollViewer == null) return;

            // A wheel turned upward has a positive Delta; for example, Delta 120 at VerticalOffset
            // 0 means the list is already at its top.
            bool scrollUp = e.Delta > 0 && scrollViewer.VerticalOffset <= 0;
            // At the bottom, VerticalOffset equals ScrollableHeight, so a further downward turn
            // (negative Delta) cannot move the list.
            bool scrollDown = e.Delta < 0 && scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight;
            bool noScroll = scrollViewer.ScrollableHeight <= 0;

            if (scrollUp || scrollDown || noScroll)
            {
                // Marking the preview handled stops the inner ScrollViewer from consuming the
                // wheel, so the re-raised copy is the only one that travels on.
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = listBox
                };
                listBox.RaiseEvent(eventArg);
            }
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T, checking each child
        /// before its subtree; returns null when none exists.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t) return t;
                var result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }
    }
}
