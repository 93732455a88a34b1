/*
 * Settings user control for the 622X source that takes its view model as data context and exposes
 * a bindable FinishOperationsVisible flag, which is true by default and binds two-way by default.
 */
using System.Windows;
using System.Windows.Controls;
using PrisaDex.ViewModels;

namespace PrisaDex.Views
{
    public partial class Ke622XSettingsView : UserControl
    {
        /// <summary>
        /// Registered with a default of true and two-way binding by default, so a parent's binding
        /// receives changes made inside the control.
        /// </summary>
        public static readonly DependencyProperty FinishOperationsVisibleProperty =
            DependencyProperty.Register(
                "FinishOperationsVisible",
                typeof(bool),
                typeof(Ke622XSettingsView),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Chains to the parameterless constructor so InitializeComponent runs before the data
        /// context is set.
        /// </summary>
        public Ke622XSettingsView(Ke622XSettingsViewModel viewModel)
          : this()
        {
            DataContext = viewModel;
        }

        public Ke622XSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// WPF bindings set the dependency property directly without calling this wrapper, so any
        /// logic added here would be skipped.
        /// </summary>
        public bool FinishOperationsVisible
        {
            get
            {
                return (bool)GetValue(FinishOperationsVisibleProperty);
            }
            set
            {
                SetValue(FinishOperationsVisibleProperty, value);
            }
        }
    }
}
