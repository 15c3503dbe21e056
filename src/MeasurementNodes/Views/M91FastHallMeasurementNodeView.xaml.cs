/*
 * Builds the markup and then makes the supplied view model its DataContext, so bindings in the
 * markup resolve against it.
 */
using System.Windows.Controls;
using PrisaDex.MeasurementNodes.ViewModels;

namespace PrisaDex.MeasurementNodes.Views
{
    public partial class M91FastHallMeasurementNodeView : UserControl
    {
        public M91FastHallMeasurementNodeView(M91FastHallMeasurementNodeViewModel viewModel)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
