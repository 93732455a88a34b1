/*
 * Backs the editor for a Ke6220 configuration step and pairs the typed node with a Ke622X settings
 * view model. The constructor builds that settings view model, and SetModel then casts the
 * incoming node and points the settings view model at the node's settings. Until SetModel runs,
 * Node stays null.
 */
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.ViewModels;
using MCSPlatformCommon.Interfaces;
using Prism.Events;
using System;

namespace PrisaDex.MeasurementSteps.ViewModels
{
   public sealed class Ke6220ConfigurationNodeViewModel : ProfileNodeViewModelBase<Ke6220ConfigurationNode>
   {
      public Ke6220ConfigurationNodeViewModel( IHelpService helpService, 
                                               IUserPreferences userPreferences,
                                               IGlobalExecutionService globalExecutionService,
                                               IEventAggregator eventAggregator ) : base( helpService )
      {
         IsEnabled = true;
         // Built once per view model and reused for every node later passed to SetModel, which
         // only swaps the settings it edits.
         SettingsViewModel = new Ke622XSettingsViewModel( eventAggregator,
                                                          userPreferences,
                                                          globalExecutionService );
      }

      public Ke6220ConfigurationNode Node { get; private set; }

      public Ke622XSettingsViewModel SettingsViewModel { get; }

      public Type DeviceFilterType { get { return typeof( Ke6220Driver ); } }

      public override string HelpTarget { get { return "Ke6220DriverModule"; } }

      public override string HelpContext { get { return "Ke622XDriverSettings.html"; } }

      public override void SetModel( Node node )
      {
         base.SetModel( node );
         // The base class gets the node first. This cast throws if the node is not a
         // Ke6220ConfigurationNode, and a null node fails on the next line.
         Node = (Ke6220ConfigurationNode)node;
         // SettingsBase and Model are both assigned from the node's Settings, so the settings view
         // model works on the node's own settings object.
         SettingsViewModel.SettingsBase = Node.Settings;
         SettingsViewModel.Model = Node.Settings;
      }

      protected override void SetNavigationReturnValue( NavigationReturnParameter navigationReturn )
      {
         // The caller receives this whole view model as the navigation result, including Node and
         // SettingsViewModel, rather than just the node.
         navigationReturn.ReturnValue = this;
      }
   }
}
