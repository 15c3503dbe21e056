/*
 * Switches which parts of a Hall measurement form are shown, driven by boolean dependency
 * properties. Each property with a change callback forwards to a static update routine that casts
 * the sender back to this control and sets Visible or Hidden on named markup elements in opposed
 * or matched groups. The constructor runs all three routines once, because change callbacks do not
 * fire for values left at their defaults. Hidden rather than Collapsed keeps each hidden element's
 * layout space.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex.MeasurementNodes.Views
{
    public partial class HallMeasurementUserControl : UserControl
    {
        public HallMeasurementUserControl()
        {
            this.InitializeComponent();

            // InitializeComponent must run first because these routines touch the named elements
            // it creates; they would be null before it. Without these calls the default of true
            // would never be applied to the elements.
            UpdateHallFieldVisibility(this);
            UpdateFieldControlVisibility(this);
            UpdateEmpSettingsVisibility(this);
        }

        /// <summary>
        /// Registered without a change callback, so setting it alters no visibility in this class;
        /// it only carries a value, default true, for bindings.
        /// </summary>
        public static readonly DependencyProperty ShowHallMeasurementExcitationFieldProperty = DependencyProperty.Register("ShowHallMeasurementExcitationField", typeof(bool), typeof(HallMeasurementUserControl), new PropertyMetadata(true));

        /// <summary>
        /// Default true; every change runs ShowHallFieldChangedCallback, which swaps the two hall
        /// field elements.
        /// </summary>
        public static readonly DependencyProperty ShowHallFieldProperty =
           DependencyProperty.Register("ShowHallField", typeof(bool), typeof(HallMeasurementUserControl),
               new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.None, ShowHallFieldChangedCallback));

        public bool ShowHallMeasurementExcitationField
        {
            get { return (bool)GetValue(ShowHallMeasurementExcitationFieldProperty); }
            set { SetValue(ShowHallMeasurementExcitationFieldProperty, value); }
        }

        public bool ShowHallField
        {
            // The ?? true fallback matches the registered default, so a null from GetValue reads
            // the same as the default.
            get { return (bool)(GetValue(ShowHallFieldProperty) ?? true); }
            set { SetValue(ShowHallFieldProperty, value); }
        }

        public static readonly DependencyProperty ShowEnableFieldControlProperty =
           DependencyProperty.Register("ShowEnableFieldControl", typeof(bool), typeof(HallMeasurementUserControl),
               new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.None, ShowEnableFieldControlChangedCallback));

        public bool ShowEnableFieldControl
        {
            get { return (bool)(GetValue(ShowEnableFieldControlProperty) ?? true); }
            set { SetValue(ShowEnableFieldControlProperty, value); }
        }

        public static readonly DependencyProperty UseEmpSettingsProperty =
           DependencyProperty.Register("UseEmpSettings", typeof(bool), typeof(HallMeasurementUserControl),
               new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.None, UseEmpSettingsChangedCallback));

        public bool UseEmpSettings
        {
            get { return (bool)(GetValue(UseEmpSettingsProperty) ?? true); }
            set { SetValue(UseEmpSettingsProperty, value); }
        }


        /// <summary>
        /// Reads the new value through the property rather than from args, so the callback and the
        /// constructor share one routine.
        /// </summary>
        private static void ShowHallFieldChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            UpdateHallFieldVisibility(sender);
        }

        /// <summary>
        /// True shows HallFieldValue and hides HallFieldExternal; false does the reverse, so this
        /// routine always leaves one of the two visible.
        /// </summary>
        private static void UpdateHallFieldVisibility(DependencyObject sender)
        {
            // The cast throws for any other DependencyObject; both callers pass an instance of
            // this control.
            var view = (HallMeasurementUserControl)sender;
            if (view.ShowHallField)
            {
                view.HallFieldValue.Visibility = Visibility.Visible;
                view.HallFieldExternal.Visibility = Visibility.Hidden;
            }
            else
            {
                view.HallFieldValue.Visibility = Visibility.Hidden;
                view.HallFieldExternal.Visibility = Visibility.Visible;
            }
        }


        private static void ShowEnableFieldControlChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            UpdateFieldControlVisibility(sender);
        }

        /// <summary>
        /// Label and checkbox are toggled together, so this routine never shows the checkbox
        /// without its label.
        /// </summary>
        private static void UpdateFieldControlVisibility(DependencyObject sender)
        {
            var view = (HallMeasurementUserControl)sender;
            if (view.ShowEnableFieldControl)
            {
                view.EnableFieldControlLabel.Visibility = Visibility.Visible;
                view.EnableFieldControlCheckbox.Visibility = Visibility.Visible;
            }
            else
            {
                view.EnableFieldControlLabel.Visibility = Visibility.Hidden;
                view.EnableFieldControlCheckbox.Visibility = Visibility.Hidden;
            }
        }

        private static void UseEmpSettingsChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            UpdateEmpSettingsVisibility(sender);
        }

        /// <summary>
        /// Two layouts: true shows the Emp group boxes, hall factor and progress option and hides
        /// the M91 group boxes and operation frequency; false inverts every one of the twelve
        /// settings.
        /// </summary>
        private static void UpdateEmpSettingsVisibility(DependencyObject sender)
        {
            var view = (HallMeasurementUserControl)sender;
            if (view.UseEmpSettings)
            {
                view.HallFactorLabel.Visibility = Visibility.Visible;
                view.HallFactorEntry.Visibility = Visibility.Visible;
                // Each Emp group box has an M91 counterpart set to the opposite state, so exactly
                // one of each pair is shown here.
                view.ContactCheckGroupBoxEmp.Visibility = Visibility.Visible;
                view.ContactCheckGroupBoxM91.Visibility = Visibility.Hidden;
                view.ResistivityGroupBoxEmp.Visibility = Visibility.Visible;
                view.ResistivityGroupBoxM91.Visibility = Visibility.Hidden;
                view.HallGroupBoxEmp.Visibility = Visibility.Visible;
                view.HallGroupBoxM91.Visibility = Visibility.Hidden;
                view.ShowProgressLabel.Visibility = Visibility.Visible;
                view.ShowProgressCheckbox.Visibility = Visibility.Visible;
                view.OperationFrequencyLabel.Visibility = Visibility.Hidden;
                view.OperationFrequencyTextBox.Visibility = Visibility.Hidden;
            }
            else
            {
                // When adding an element, set it in both branches, or it keeps whatever state the
                // previous call gave it.
                view.HallFactorLabel.Visibility = Visibility.Hidden;
                view.HallFactorEntry.Visibility = Visibility.Hidden;
                view.ContactCheckGroupBoxEmp.Visibility = Visibility.Hidden;
                view.ContactCheckGroupBoxM91.Visibility = Visibility.Visible;
                view.ResistivityGroupBoxEmp.Visibility = Visibility.Hidden;
                view.ResistivityGroupBoxM91.Visibility = Visibility.Visible;
                view.HallGroupBoxEmp.Visibility = Visibility.Hidden;
                view.HallGroupBoxM91.Visibility = Visibility.Visible;
                view.ShowProgressLabel.Visibility = Visibility.Hidden;
                view.ShowProgressCheckbox.Visibility = Visibility.Hidden;
                view.OperationFrequencyLabel.Visibility = Visibility.Visible;
                view.OperationFrequencyTextBox.Visibility = Visibility.Visible;
            }
        }
    }
}
