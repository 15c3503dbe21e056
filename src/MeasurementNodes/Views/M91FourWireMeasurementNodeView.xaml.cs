/*
 * Loads the markup, then assigns the passed view model as DataContext so the markup's bindings
 * read from it.
 */
using System.Windows.Controls;
using PrisaDex.MeasurementNodes.ViewModels;

namespace PrisaDex.MeasurementNodes.Views
{
    public partial class M91FourWireMeasurementNodeView : UserControl
    {
        public M91FourWireMeasurementNodeView(M91FourWireMeasurementNodeViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
