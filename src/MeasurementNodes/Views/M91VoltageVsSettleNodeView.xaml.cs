/*
 * Code-behind for the voltage-versus-settle node view. It binds the view model and, when the
 * grid's current cell changes, moves keyboard focus to the first GenericUnitsEntryControl inside
 * that cell.
 */
using System.Windows.Controls;
using System.Windows;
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

        private void CurrentCellChanged(object sender, System.EventArgs e)
        {
            var dataGrid = (DataGrid)sender;
            // Column is null when no cell is current; the content element's Parent is taken as the
            // DataGridCell, and the null-conditionals give null instead of throwing.
            var cell = (DataGridCell)(dataGrid.CurrentCell.Column?.GetCellContent(dataGrid.CurrentCell.Item))?.Parent;
            if (cell == null)
            {
                return;
            }
            var entryControl = FindEntryControl(cell);
            if (entryControl == null)
            {
                return;
            }
            entryControl.Focus();
        }

        /// <summary>
        /// Depth-first search that tests each child before descending into it, so the first match
        /// in visual-tree order wins; returns null for null input or no match.
        /// </summary>
        private GenericUnitsEntryControl FindEntryControl(DependencyObject depObj)
        {
            if (depObj == null)
            {
                return null;
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); ++i)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                if (child is GenericUnitsEntryControl entryControl)
                {
                    return entryControl;
                }
                var result = FindEntryControl(child);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }
    }
}
