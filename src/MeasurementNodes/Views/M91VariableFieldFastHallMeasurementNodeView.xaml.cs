/*
 * After InitializeComponent builds the markup, the injected view model becomes the DataContext
 * that all bindings in this view use.
 */
using System.Windows.Controls;
using PrisaDex.MeasurementNodes.ViewModels;

namespace PrisaDex.MeasurementNodes.Views
{
    public partial class M91VariableFieldFastHallMeasurementNodeView : UserControl
    {
        public M91VariableFieldFastHallMeasurementNodeView(M91VariableFieldFastHallMeasurementNodeViewModel viewModel)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
