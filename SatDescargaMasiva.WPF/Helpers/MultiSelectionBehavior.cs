/*
 * Mirrors a DataGrid's selection into a bound IList through an attached property. Setting the
 * property subscribes the grid to SelectionChanged. Each change then adds the newly selected items
 * to the list and removes the deselected ones. Only the grid-to-list direction is handled, so
 * changes made to the list are not pushed back to the grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections;

namespace SatDescargaMasiva.WPF.Helpers;

public static class MultiSelectionBehavior
{
    public static readonly DependencyProperty SelectedItemsProperty =
        DependencyProperty.RegisterAttached(
            "SelectedItems",
            typeof(IList),
            typeof(MultiSelectionBehavior),
            new PropertyMetadata(null, OnSelectedItemsChanged));

    public static IList GetSelectedItems(DependencyObject obj) =>
        (IList)obj.GetValue(SelectedItemsProperty);

    public static void SetSelectedItems(DependencyObject obj, IList value) =>
        obj.SetValue(SelectedItemsProperty, value);

    private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid)
            return;

        // Unsubscribing first keeps repeated assignments from attaching the handler more than
        // once, and a null or non-IList value leaves the grid unsubscribed.
        grid.SelectionChanged -= OnSelectionChanged;

        if (e.NewValue is IList)
            grid.SelectionChanged += OnSelectionChanged;
    }

    private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not DataGrid grid)
            return;

        var selectedItems = GetSelectedItems(grid);
        if (selectedItems == null)
            return;

        // Sincroniza los ítems agregados
        foreach (var item in e.AddedItems)
            selectedItems.Add(item);

        // Sincroniza los ítems removidos
        foreach (var item in e.RemovedItems)
            selectedItems.Remove(item);
    }
}
