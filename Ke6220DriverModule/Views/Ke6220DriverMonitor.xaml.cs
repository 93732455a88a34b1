/*
 * Hosts the 6220 monitor view and binds it to the supplied view model as its DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex.Views
{
    public partial class Ke6220DriverMonitor : UserControl
    {
        public Ke6220DriverMonitor(PrisaDex.ViewModels.Ke6220DriverMonitorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
