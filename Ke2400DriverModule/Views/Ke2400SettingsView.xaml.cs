/*
 * Hosts the settings tab. The injected constructor sets the view model as DataContext, while the
 * parameterless one only loads the markup.
 */
using PrisaDex.ViewModels;

using System.Windows.Controls;

namespace PrisaDex.Views
{
  /// <summary> Interaction logic for Ke2400SettingsView.xaml </summary>
  public partial class Ke2400SettingsView : UserControl
  {
    public Ke2400SettingsView(Ke2400SettingsViewModel viewModel)
    {
      InitializeComponent();
      DataContext = viewModel;
    }

    public Ke2400SettingsView()
    {
      InitializeComponent();
    }
  }
}
