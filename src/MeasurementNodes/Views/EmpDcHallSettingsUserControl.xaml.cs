/*
 * Code-behind for a settings control that builds its XAML layout and adds a single boolean
 * dependency property, ShowExcitationField, which callers can set or bind.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex.MeasurementNodes.Views
{
    /// <summary>
    /// Interaction logic for EmpDcHallSettingsUserControl.xaml
    /// </summary>
    public partial class EmpDcHallSettingsUserControl : UserControl
    {
        /// <summary>
        /// Defaults to true, so the field counts as shown until a caller sets or binds it to false.
        /// </summary>
        public static readonly DependencyProperty ShowExcitationFieldProperty = DependencyProperty.Register(nameof(ShowExcitationField), typeof(bool), typeof(EmpDcHallSettingsUserControl), new PropertyMetadata(true));

        public EmpDcHallSettingsUserControl()
        {
            InitializeComponent();
        }

        public bool ShowExcitationField
        {
            get => (bool)GetValue(ShowExcitationFieldProperty);
            set => SetValue(ShowExcitationFieldProperty, value);
        }
    }
}
