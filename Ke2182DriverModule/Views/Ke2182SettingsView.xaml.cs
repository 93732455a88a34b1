using System.Windows.Controls;
using PrisaDex.ViewModels;

namespace PrisaDex.Views
{
	/// <summary>
	/// Interaction logic for Ke2182SettingsView.xaml
	/// </summary>
	public partial class Ke2182SettingsView : UserControl
	{
		#region constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Ke2182SettingsView"/> class.
		/// </summary>
		/// <param name="viewModel">The view model.</param>
		public Ke2182SettingsView(Ke2182SettingsViewModel viewModel)
		{
			InitializeComponent();
			// The XAML bindings resolve against the given view model.
			DataContext = viewModel;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Ke2182SettingsView"/> class.
		/// </summary>
		public Ke2182SettingsView()
		{
			// DataContext is left unset, so it is inherited from the parent element.
			InitializeComponent();
		}

		#endregion constructors
	}
}
