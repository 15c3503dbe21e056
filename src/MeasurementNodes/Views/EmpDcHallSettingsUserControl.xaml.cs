/*
 * Settings panel code-behind that builds its markup and exposes one boolean dependency property,
 * default true, for the markup to bind to.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex.MeasurementNodes.Views
{
    public partial class EmpDcHallSettingsUserControl : UserControl
    {
        public EmpDcHallSettingsUserControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Bindings and styles set the value through the property system rather than this wrapper,
        /// so logic added here would be skipped; no change callback is registered either.
        /// </summary>
        public bool ShowExcitationField
        {
            get { return (bool)GetValue(ShowExcitationFieldProperty); }
            set { SetValue(ShowExcitationFieldProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ShowExcitationField.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ShowExcitationFieldProperty =
            DependencyProperty.Register("ShowExcitationField", typeof(bool), typeof(EmpDcHallSettingsUserControl), new PropertyMetadata(true));
    }
}
