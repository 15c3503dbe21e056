/*
 * Constructs the view from its markup and attaches the given view model as DataContext for its
 * bindings.
 */
using System.Windows.Controls;
using PrisaDex.MeasurementNodes.ViewModels;

namespace PrisaDex.MeasurementNodes.Views
{
    public partial class M91FourWireIvCurveNodeView : UserControl
    {
        public M91FourWireIvCurveNodeView(M91FourWireIvCurveNodeViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
