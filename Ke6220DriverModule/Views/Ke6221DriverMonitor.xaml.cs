/*
 * Shows the driver monitor pane and uses the supplied view model as the data context for its
 * bindings.
 */
using System.Windows.Controls;
using PrisaDex.ViewModels;

namespace PrisaDex.Views
{
    public partial class Ke6221DriverMonitor : UserControl
    {
        public Ke6221DriverMonitor(Ke6221DriverMonitorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
