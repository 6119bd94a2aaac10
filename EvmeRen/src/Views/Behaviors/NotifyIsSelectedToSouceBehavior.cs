/*
 * Mirrors a Selector's selection onto items implementing ISelectable through their IsSelected
 * flag, and keeps a running, bindable count of selected items, subscribing to SelectionChanged
 * while attached.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Xaml.Behaviors;
using EvmeRen.Utils;

namespace EvmeRen.Views.Behaviors
{
    class NotifyIsSelectedToSouceBehavior : Behavior<Selector>
    {
        /// <summary>
        /// Starts at 0 and is only changed by deltas from selection events, so items selected
        /// before attachment are not counted.
        /// </summary>
        public static DependencyProperty SelectedItemsCountProperty =
            DependencyProperty.Register("SelectedItemsCount", typeof(int), typeof(NotifyIsSelectedToSouceBehavior), new PropertyMetadata(0));

        public int SelectedItemsCount
        {
            get => (int)GetValue(SelectedItemsCountProperty);
            set => SetValue(SelectedItemsCountProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.SelectionChanged += DataGrid_SelectionChanged;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.SelectionChanged -= DataGrid_SelectionChanged;
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items not implementing ISelectable are skipped here but still counted below.
            foreach (object item in e.AddedItems)
            {
                if (item is ISelectable selectable)
                    selectable.IsSelected = true;
            }

            foreach (object item in e.RemovedItems)
            {
                if (item is ISelectable selectable)
                    selectable.IsSelected = false;
            }

            // Example: count 3, event adds 1 and removes 2, giving 3 + 1 - 2 = 2.
            SelectedItemsCount += e.AddedItems.Count;
            SelectedItemsCount -= e.RemovedItems.Count;
        }
    }
}
