/*
 * Code-behind of the 6487 settings view. The view-model constructor sets the DataContext, while
 * the parameterless one leaves it to be inherited or set later.
 */
using PrisaDex.ViewModels;

using System.Windows.Controls;

namespace PrisaDex.Views
{
  /// <summary> Interaction logic for Ki6487SettingsView.xaml </summary>
  public partial class Ki6487SettingsView : UserControl
  {
    public Ki6487SettingsView(Ki6487SettingsViewModel viewModel)
    {
      InitializeComponent();
      DataContext = viewModel;
    }

    public Ki6487SettingsView()
    {
      InitializeComponent();
    }
  }
}
