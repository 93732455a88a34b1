using System.Windows.Controls;
using PrisaDex.ViewModels;

namespace PrisaDex.Views
{
	/// <summary>
	/// Interaction logic for Ke2182DriverMonitor.xaml
	/// </summary>
	public partial class Ke2182DriverMonitor : UserControl
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Ke2182DriverMonitor"/> class.
		/// </summary>
		/// <param name="viewModel">The view model.</param>
		public Ke2182DriverMonitor(Ke2182DriverMonitorViewModel viewModel)
		{
			InitializeComponent();
			// The XAML bindings resolve against this view model.
			DataContext = viewModel;
		}
	}
}
