/*
 * Code-behind for the Ke6221 configuration view. It loads the XAML and sets the injected view
 * model as DataContext, so the view's bindings resolve against that view model.
 */
using PrisaDex.MeasurementSteps.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.MeasurementSteps.Views
{
   /// <summary>
   /// Interaction logic for Ke6221ConfigurationNodeView.xaml
   /// </summary>
   public partial class Ke6221ConfigurationNodeView : UserControl
   {
      public Ke6221ConfigurationNodeView( Ke6221ConfigurationNodeViewModel viewModel )
         : base()
      {
         InitializeComponent();
         DataContext = viewModel;
      }
   }
}
