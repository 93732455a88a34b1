/*
 * The constructor loads the XAML and sets the given view model as DataContext, so the view's
 * bindings resolve against it.
 */
using PrisaDex.MeasurementSteps.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.MeasurementSteps.Views
{
    /// <summary>
    /// Interaction logic for Ke2400ConfigurationNodeView.xaml
    /// </summary>
    public partial class Ke2400ConfigurationNodeView : UserControl
    {
        public Ke2400ConfigurationNodeView(Ke2400ConfigurationNodeViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
