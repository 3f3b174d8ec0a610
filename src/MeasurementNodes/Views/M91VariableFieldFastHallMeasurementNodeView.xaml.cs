/*
 * Code-behind for the variable-field fast Hall measurement node view; the view has to be created
 * with its view model.
 */
using System.Windows.Controls;

using PrisaDex.MeasurementNodes.ViewModels;

namespace PrisaDex.MeasurementNodes.Views
{
    /// <summary>
    /// Interaction logic for M91VariableFieldFastHallMeasurementNodeView.xaml
    /// </summary>
    public partial class M91VariableFieldFastHallMeasurementNodeView : UserControl
    {
        public M91VariableFieldFastHallMeasurementNodeView(M91VariableFieldFastHallMeasurementNodeViewModel viewModel)
        {
            InitializeComponent();
            // The view model becomes the DataContext once the element tree exists, and all XAML
            // bindings read from it.
            DataContext = viewModel;
        }
    }
}
