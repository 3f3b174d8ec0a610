/*
 * Code-behind for the fast Hall measurement node view, tied to its view model through the
 * constructor.
 */
using System.Windows.Controls;

using PrisaDex.MeasurementNodes.ViewModels;

namespace PrisaDex.MeasurementNodes.Views
{
    /// <summary>
    /// Interaction logic for M91FastHallMeasurementNodeView.xaml
    /// </summary>
    public partial class M91FastHallMeasurementNodeView : UserControl
    {
        public M91FastHallMeasurementNodeView(M91FastHallMeasurementNodeViewModel viewModel)
        {
            InitializeComponent();
            // Assigned after InitializeComponent, so every binding in the built tree resolves
            // against this view model.
            DataContext = viewModel;
        }
    }
}
