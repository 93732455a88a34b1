/*
 * WPF control that shows a Ki6487 configuration node, bound to the view model its constructor
 * receives.
 */
using System.Windows.Controls;
using PrisaDex.MeasurementSteps.ViewModels;

namespace PrisaDex.MeasurementSteps.Views
{
    // Interaction logic for Ki6487ConfigurationNodeView.xaml
    public partial class Ki6487ConfigurationNodeView : UserControl
    {
        // Non-default Constructor
        public Ki6487ConfigurationNodeView(Ki6487ConfigurationNodeViewModel viewModel)
        {
            InitializeComponent();
            // XAML bindings in this control resolve against the supplied view model.
            DataContext = viewModel;
        }
    }
}
