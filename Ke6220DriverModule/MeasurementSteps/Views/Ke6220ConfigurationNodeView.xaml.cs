/*
 * Code-behind for the Ke6220 configuration view. It loads the XAML and sets the injected view
 * model as DataContext, so the view's bindings resolve against that view model.
 */
using PrisaDex.MeasurementSteps.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.MeasurementSteps.Views
{
   /// <summary>
   /// Interaction logic for Ke6220ConfigurationNodeView.xaml
   /// </summary>
   public partial class Ke6220ConfigurationNodeView : UserControl
   {
      public Ke6220ConfigurationNodeView( Ke6220ConfigurationNodeViewModel viewModel )
         : base()
      {
         InitializeComponent();
         DataContext = viewModel;
      }
   }
}
