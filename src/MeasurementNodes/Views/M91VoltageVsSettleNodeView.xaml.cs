/*
 * Creates the view with its view model as DataContext and, in a DataGrid current-cell handler,
 * moves keyboard focus into the first GenericUnitsEntryControl inside the newly current cell. The
 * handler resolves the cell container and passes it to FindEntryControl, a depth-first visual tree
 * search.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrisaDex.MeasurementNodes.ViewModels;
using PrisaDex.WpfControls;

namespace PrisaDex.MeasurementNodes.Views
{
    public partial class M91VoltageVsSettleNodeView : UserControl
    {
        public M91VoltageVsSettleNodeView(M91VoltageVsSettleNodeViewModel viewModel)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
        }

        private void CurrentCellChanged(object sender, EventArgs e)
        {
            // Find the current DataGrid cell
            DataGrid dataGrid = (DataGrid)sender;
            // Column is null when no cell is current, and GetCellContent returns null for rows not
            // generated; the null-conditional chain turns either case into an early return.
            DataGridCell currentCell = dataGrid.CurrentCell.Column?.GetCellContent(dataGrid.CurrentCell.Item)?.Parent as DataGridCell;
            if (currentCell == null)
                return;

            // Search for an embedded data entry control
            GenericUnitsEntryControl entryControl = FindEntryControl(currentCell);
            if (entryControl == null)
                return;

            // Transfer focus to the embedded entry control
            entryControl.Focus();
        }

        /// <summary>
        /// Depth-first in child order: each child is tested before its descendants, so the first
        /// match found wins; null when the subtree has none.
        /// </summary>
        private static GenericUnitsEntryControl FindEntryControl(DependencyObject depObj)
        {
            if (depObj == null)
                return null;

            for (int loop = 0; loop < VisualTreeHelper.GetChildrenCount(depObj); loop++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, loop);

                GenericUnitsEntryControl entryControl = child as GenericUnitsEntryControl;
                if (entryControl != null)
                    return entryControl;

                // Recurse only after the child itself failed the type test.
                entryControl = FindEntryControl(child);
                if (entryControl != null)
                    return entryControl;
            }

            return null;
        }
    }
}
