/*
 * Code-behind of the 6487 monitor view: builds the XAML content and binds it to the view model
 * passed in.
 */
using PrisaDex.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.Views
{
  /// <summary> Interaction logic for Ki6487DriverMonitor.xaml </summary>
  public partial class Ki6487DriverMonitor : UserControl
  {
    public Ki6487DriverMonitor(Ki6487DriverMonitorViewModel viewModel)
    {
      InitializeComponent();
      DataContext = viewModel;
    }
  }
}
