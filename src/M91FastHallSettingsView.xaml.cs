/*
 * Hosts the M91 settings editor and binds it to its injected view model.
 */
using System.Windows.Controls;

namespace PrisaDex
{
    public partial class M91FastHallSettingsView : UserControl
    {
        public M91FastHallSettingsView(M91FastHallSettingsViewModel viewModel)
        {
            InitializeComponent();

            DataContext = viewModel;
        }
    }
}
