/*
 * Code-behind for a settings panel whose layout lives entirely in its markup; the constructor only
 * builds it.
 */
using System.Windows.Controls;

namespace PrisaDex.MeasurementNodes.Views
{
    public partial class EmpAcHallSettingsUserControl : UserControl
    {
        public EmpAcHallSettingsUserControl()
        {
            this.InitializeComponent();
        }
    }
}
