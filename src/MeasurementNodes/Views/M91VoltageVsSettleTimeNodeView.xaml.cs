/*
 * Constructs the view from markup and then sets the provided view model as DataContext for all its
 * bindings.
 */
using System.Windows.Controls;
using PrisaDex.MeasurementNodes.ViewModels;

namespace PrisaDex.MeasurementNodes.Views
{
    public partial class M91VoltageVsSettleTimeNodeView : UserControl
    {
        public M91VoltageVsSettleTimeNodeView(M91VoltageVsSettleTimeNodeViewModel viewModel)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
