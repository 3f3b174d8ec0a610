using System.Windows;
using System.Windows.Controls;

namespace PrisaDex.MeasurementNodes.Views
{
    /// <summary>
    /// A user control used by node view for the M91 measurement subsystem. This user control is contained in the
    /// HallMeasurementUserControl.xaml. It has two modes: it can be used inside a tab (if the ShowHallField is false) for
    /// multiple hall measurements, it can be used as a standalone control (if ShowHallField is true) for single hall 
    /// measurement.
    /// </summary>
    public partial class HallMeasurementUserControl : UserControl
    {
        /// <summary>
        /// Registered with HallMeasurementUserControl as owner type, so it is a property of
        /// this class in the property system.
        /// </summary>
        public static readonly DependencyProperty ShowHallMeasurementExcitationFieldProperty = DependencyProperty.Register(nameof(ShowHallMeasurementExcitationField), 
            typeof(bool), typeof(HallMeasurementUserControl), new PropertyMetadata(true));

        /// <summary>
        /// Callbacks fire only when the value changes, so the constructor also applies the default
        /// layout.
        /// </summary>
        public static readonly DependencyProperty ShowHallFieldProperty = DependencyProperty.Register(nameof(ShowHallField), typeof(bool), 
            typeof(HallMeasurementUserControl),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.None, ShowHallFieldChangedCallback));

        public static readonly DependencyProperty ShowEnableFieldControlProperty = DependencyProperty.Register(nameof(ShowEnableFieldControl), typeof(bool), 
            typeof(HallMeasurementUserControl), 
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.None, ShowEnableFieldControlChangedCallback));

        public static readonly DependencyProperty UseEmpSettingsProperty = DependencyProperty.Register(nameof(UseEmpSettings), typeof(bool), 
            typeof(HallMeasurementUserControl), 
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.None, UseEmpSettingsChangedCallback));

        public HallMeasurementUserControl()
        {
            InitializeComponent();
            // The change callbacks do not run for default values, so each visibility group is
            // applied once after the named elements exist.
            UpdateHallFieldVisibility(this);
            UpdateFieldControlVisibility(this);
            UpdateEmpSettingsVisibility(this);
        }

        public bool ShowHallMeasurementExcitationField
        {
            get => (bool)GetValue(ShowHallMeasurementExcitationFieldProperty);
            set => SetValue(ShowHallMeasurementExcitationFieldProperty, value);
        }

        // Set to 'true' to use this control for standalone single-hall measurementsl otherwise, use this control
        // for multi-hall measurements in a tab. The node view must update the hall field external label otherwise.
        public bool ShowHallField
        {
            // Falls back to true, the registered default, if the stored value is null.
            get => (bool)(GetValue(ShowHallFieldProperty) ?? true);
            set => SetValue(ShowHallFieldProperty, value);
        }

        // Determines if the UI element is displayed to give users control over whether to enable/disable field control. 
        public bool ShowEnableFieldControl
        {
            get => (bool)(GetValue(ShowEnableFieldControlProperty) ?? true);
            set => SetValue(ShowEnableFieldControlProperty, value);
        }

        // Show EMP settings instead of M91 settings ('true' => EMP settings)
        public bool UseEmpSettings
        {
            get => (bool)(GetValue(UseEmpSettingsProperty) ?? true);
            set => SetValue(UseEmpSettingsProperty, value);
        }

        private static void ShowHallFieldChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            UpdateHallFieldVisibility(sender);
        }

        /// <summary>
        /// Exactly one of the internal value field and the external label is visible at any time.
        /// </summary>
        private static void UpdateHallFieldVisibility(DependencyObject sender)
        {
            var halluc = (HallMeasurementUserControl)sender;
            // In a tab (false), the node view supplies the hall field through the external label.
            if (halluc.ShowHallField)
            {
                halluc.HallFieldValue.Visibility = Visibility.Visible;
                halluc.HallFieldExternal.Visibility = Visibility.Collapsed;
            }
            else
            {
                halluc.HallFieldValue.Visibility = Visibility.Collapsed;
                halluc.HallFieldExternal.Visibility = Visibility.Visible;
            }
        }

        private static void ShowEnableFieldControlChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            UpdateFieldControlVisibility(sender);
        }

        /// <summary>
        /// Label and checkbox are always shown or hidden together.
        /// </summary>
        private static void UpdateFieldControlVisibility(DependencyObject sender)
        {
            var halluc = (HallMeasurementUserControl)sender;
            if (halluc.ShowEnableFieldControl)
            {
                halluc.EnableFieldControlLabel.Visibility = Visibility.Visible;
                halluc.EnableFieldControlCheckbox.Visibility = Visibility.Visible;
            }
            else
            {
                halluc.EnableFieldControlLabel.Visibility = Visibility.Collapsed;
                halluc.EnableFieldControlCheckbox.Visibility = Visibility.Collapsed;
            }
        }

        // Show EMP settings instead of M91 settings ('true' => EMP settings)
        private static void UseEmpSettingsChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            UpdateEmpSettingsVisibility(sender);
        }

        /// <summary>
        /// Switches every paired EMP and M91 group so that only one variant of each section is
        /// visible; add any new paired element to both branches.
        /// </summary>
        private static void UpdateEmpSettingsVisibility(DependencyObject sender)
        {
            var halluc = (HallMeasurementUserControl)sender;
            if (halluc.UseEmpSettings)
            {
                halluc.HallFactorLabel.Visibility = Visibility.Visible;
                halluc.HallFactorEntry.Visibility = Visibility.Visible;
                halluc.ContactCheckGroupBoxEmp.Visibility = Visibility.Visible;
                halluc.ContactCheckGroupBoxM91.Visibility = Visibility.Collapsed;
                halluc.ResistivityGroupBoxEmp.Visibility = Visibility.Visible;
                halluc.ResistivityGroupBoxM91.Visibility = Visibility.Collapsed;
                halluc.HallGroupBoxEmp.Visibility = Visibility.Visible;
                halluc.HallGroupBoxM91.Visibility = Visibility.Collapsed;
                halluc.ShowProgressLabel.Visibility = Visibility.Visible;
                halluc.ShowProgressCheckbox.Visibility = Visibility.Visible;
                // Operation frequency and the progress option are never visible at the same time;
                // each belongs to one settings variant.
                halluc.OperationFrequencyLabel.Visibility = Visibility.Collapsed;
                halluc.OperationFrequencyTextBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                halluc.HallFactorLabel.Visibility = Visibility.Collapsed;
                halluc.HallFactorEntry.Visibility = Visibility.Collapsed;
                halluc.ContactCheckGroupBoxEmp.Visibility = Visibility.Collapsed;
                halluc.ContactCheckGroupBoxM91.Visibility = Visibility.Visible;
                halluc.ResistivityGroupBoxEmp.Visibility = Visibility.Collapsed;
                halluc.ResistivityGroupBoxM91.Visibility = Visibility.Visible;
                halluc.HallGroupBoxEmp.Visibility = Visibility.Collapsed;
                halluc.HallGroupBoxM91.Visibility = Visibility.Visible;
                halluc.ShowProgressLabel.Visibility = Visibility.Collapsed;
                halluc.ShowProgressCheckbox.Visibility = Visibility.Collapsed;
                halluc.OperationFrequencyLabel.Visibility = Visibility.Visible;
                halluc.OperationFrequencyTextBox.Visibility = Visibility.Visible;
            }
        }
    }
}
