/*
 * Code-behind that builds the XAML view and binds it to the injected configuration view model.
 */
using System.Windows.Controls;
using PrisaDex.MeasurementSteps.ViewModels;

namespace PrisaDex.MeasurementSteps.Views
{
    public partial class Ke2182ConfigurationNodeView : UserControl
    {
        public Ke2182ConfigurationNodeView(Ke2182ConfigurationNodeViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
