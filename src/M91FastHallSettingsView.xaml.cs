/*
 * Hosts the device settings view; the constructor builds the markup-defined controls, then binds
 * them to the given view model.
 */
using System.Windows.Controls;

namespace PrisaDex
{
    /// <summary>
    /// Interaction logic for M91FastHallSettingsView.xaml
    /// </summary>
    public partial class M91FastHallSettingsView : UserControl
    {
        public M91FastHallSettingsView(M91FastHallSettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
