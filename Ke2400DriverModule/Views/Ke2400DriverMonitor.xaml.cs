/*
 * Hosts the driver monitor view: it takes its view model through the constructor and sets it as
 * DataContext after InitializeComponent loads the markup.
 */
using PrisaDex.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.Views
{
  /// <summary> Interaction logic for Ke2400DriverMonitor.xaml </summary>
  public partial class Ke2400DriverMonitor : UserControl
  {
    public Ke2400DriverMonitor(Ke2400DriverMonitorViewModel viewModel)
    {
      InitializeComponent();
      DataContext = viewModel;
    }
  }
}
