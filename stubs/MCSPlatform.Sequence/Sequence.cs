// Stand-in for the host MCSPlatform (PrisaDex), PrisaDex.MCSPlatform.*: the sequencer's node base, node registry,
// script builder and view-model bases, with only the members the modules call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using FluentValidation.Results;
using ValidationResult = FluentValidation.Results.ValidationResult;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Models;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace PrisaDex.MCSPlatform.Models
{
    public class DeviceInfoList : List<DeviceInfo>
    {
        public IEnumerable<DeviceInfo> Copy() => this.Select(d => new DeviceInfo(d.Name) { Invalid = d.Invalid }).ToList();
    }

    /// <summary> A step of a sequence. </summary>
    public abstract class Node : BindableBase
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public virtual string Title => Name;

        public bool IsBranchNode { get; set; }

        public object Icon { get; set; }

        /// <summary> The selected instrument(s). </summary>
        public DeviceInfoList DeviceMetadata { get; } = new DeviceInfoList();

        /// <summary> Models validated with the node. </summary>
        public List<DeviceSettings> ChildModels { get; } = new List<DeviceSettings>();

        public IList<ValidationFailure> Errors { get; private set; } = new List<ValidationFailure>();

        /// <summary> A token unique to the node, usable in a script identifier. </summary>
        public string ScriptFriendlyAddress => Id.ToString("N");

        public abstract Node CopyNode();

        public abstract void BuildScript(IScriptBuilder scriptBuilder);

        public virtual bool Equals(Node model) =>
            model != null && model.GetType() == GetType() && model.Name == Name && model.IsBranchNode == IsBranchNode
            && model.DeviceMetadata.Select(d => d.Name).SequenceEqual(DeviceMetadata.Select(d => d.Name));

        protected virtual ValidationResult Validate() => new ValidationResult();

        /// <summary> Validates the node and its child models, and keeps the errors. </summary>
        public void ValidateModel()
        {
            var errors = Validate().Errors.ToList();
            foreach (var child in ChildModels)
            {
                child.ValidateModel();
                errors.AddRange(child.Errors);
            }
            Errors = errors;
            RaisePropertyChanged(nameof(Errors));
        }
    }

    public class NodeList : List<Node> { }
}

namespace PrisaDex.MCSPlatform.Interfaces
{
    public interface IHelpService { }

    public class HelpService : IHelpService { }
}

namespace PrisaDex.MCSPlatform.Resources
{
    public static class McsPlatformResources
    {
        public static string Instrument_NotSelected => "No instrument is selected.";

        public static string Instrument_NotPresent => "The selected instrument is not present.";
    }
}

namespace PrisaDex.MCSPlatform.Sequence
{
    public static class SequenceNamespace { }
}

namespace PrisaDex.MCSPlatform.Sequence.Enums
{
    public enum NodeCategory { SourceMeter, Tool, Instrument }
}

namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    public interface IScriptBuilder
    {
        StringBuilder NodeCode { get; }

        StringBuilder Subroutines { get; }

        ushort CurrentIndent { get; }

        void Indent();

        void UnIndent();
    }

    public interface IGeneratedSequenceNodeRegistry
    {
        void AddGroup(string groupName, Image image);

        void Register(StepNodeInfo nodeInfo);
    }
}

namespace PrisaDex.MCSPlatform.Sequence.Models
{
    public class ProfileSequence { }

    /// <summary> A node of the sequencer's toolbox. </summary>
    public class StepNodeInfo
    {
        public StepNodeInfo(Type nodeType, NodeCategory category, string friendlyName, string description, string group, string toolboxNodeGroup, Image image)
        {
            NodeType = nodeType;
            Category = category;
            FriendlyName = friendlyName;
            Description = description;
            Group = group;
            ToolboxNodeGroup = toolboxNodeGroup;
            Image = image;
        }

        public Type NodeType { get; }

        public NodeCategory Category { get; }

        public string FriendlyName { get; }

        public string Description { get; }

        public string Group { get; }

        public string ToolboxNodeGroup { get; }

        public Image Image { get; }
    }

    /// <summary> The sequencer's toolbox: its groups and nodes. </summary>
    public class GeneratedSequenceNodeRegistry : IGeneratedSequenceNodeRegistry
    {
        public Dictionary<string, Image> Groups { get; } = new Dictionary<string, Image>();

        public List<StepNodeInfo> Nodes { get; } = new List<StepNodeInfo>();

        public void AddGroup(string groupName, Image image) => Groups[groupName] = image;

        public void Register(StepNodeInfo nodeInfo) => Nodes.Add(nodeInfo);
    }
}

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    public static class ScriptHelpers
    {
        /// <summary> The line, indented by the given number of spaces, with a line end. </summary>
        public static string Indent(string line, int indent) => new string(' ', indent) + line + Environment.NewLine;
    }

    /// <summary> The sequencer's script generator: the main body and the subroutines of a sequence's script. </summary>
    public class ScriptBuilder : IScriptBuilder
    {
        public StringBuilder NodeCode { get; } = new StringBuilder();

        public StringBuilder Subroutines { get; } = new StringBuilder();

        public ushort CurrentIndent { get; private set; }

        public void Indent() => CurrentIndent += 4;

        public void UnIndent() => CurrentIndent -= 4;
    }
}

namespace PrisaDex.MCSPlatform.Sequence.ViewModels
{
    public abstract class ProfileNodeViewModelBase<TNode> : BindableBase where TNode : Node
    {
        private bool isEnabled;

        protected ProfileNodeViewModelBase(IHelpService helpService, object parent = null) { }

        public bool IsEnabled
        {
            get => isEnabled;
            set => SetProperty(ref isEnabled, value);
        }

        public Node Model { get; private set; }

        public virtual string HelpTarget => null;

        public virtual string HelpContext => null;

        public virtual void SetModel(Node node) => Model = node;

        protected abstract void SetNavigationReturnValue(NavigationReturnParameter navigationReturn);
    }
}

namespace PrisaDex.MCSPlatform.Utilities.ViewModels
{
    public abstract class DeviceSettingsTabViewModelBase : BindableBase
    {
        private string title;
        private DeviceSettings model;

        protected DeviceSettingsTabViewModelBase(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService) { }

        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        public DeviceSettings Model
        {
            get => model;
            set => SetProperty(ref model, value);
        }

        /// <summary> Takes the settings handed on with the navigation. </summary>
        public virtual void OnNavigatedTo(NavigationContext navigationContext) => Model = (DeviceSettings)navigationContext.Parameters["DeviceSettings"];
    }
}
