// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Models): the base of every sequence node.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MCSPlatformCommon.Interfaces;
using Prism.Ioc;

namespace PrisaDex.MCSPlatform.Models
{
    /// <summary>
    /// A node of a measurement sequence: settings the user edits, their validation and the
    /// script code the node contributes.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class Node : INotifyPropertyChanged
    {
        private DeviceMetadataCollection deviceMetadata;
        private ObservableCollection<object> childModels;

        protected Node()
        {
            Id = System.Guid.NewGuid().ToString();
            UserPreferences = ContainerLocator.Container?.Resolve<IUserPreferences>();
        }

        /// <summary>A loaded node takes the user preferences from the container too, before its own callbacks run.</summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            UserPreferences = ContainerLocator.Container?.Resolve<IUserPreferences>();
        }

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Unique identity of the node; kept when the node is saved and loaded.</summary>
        [DataMember]
        public string Id { get; private set; }

        /// <summary>Name shown in the sequence.</summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>Icon shown in the sequence (an image resource, passed on as is).</summary>
        public object Icon { get; set; }

        /// <summary>Title shown for the node; its name.</summary>
        public virtual string Title => Name;

        /// <summary>Set when a setting changed, so that the host estimates the run time again.</summary>
        public bool TimeEstimateDirty { get; set; }

        /// <summary>Whether other nodes can be placed inside this one.</summary>
        public bool IsBranchNode { get; set; }

        /// <summary>Whether the user may delete the node.</summary>
        public virtual bool CanDelete => true;

        /// <summary>Address of the node in the sequence, for example "1.2"; set by the sequence.</summary>
        public string CurrentAddress { get; set; }

        /// <summary>The address usable in script identifiers: "1.2" gives "1_2".</summary>
        public string ScriptFriendlyAddress => CurrentAddress?.Replace('.', '_');

        /// <summary>Identity of the script the node belongs to; set by the sequence.</summary>
        public string ScriptGroupId { get; set; }

        /// <summary>The user's preferences; the host's, from the container, when the node is created.</summary>
        public IUserPreferences UserPreferences { get; set; }

        /// <summary>The instruments the node uses.</summary>
        public DeviceMetadataCollection DeviceMetadata => deviceMetadata ?? (deviceMetadata = new DeviceMetadataCollection());

        /// <summary>Models owned by the node and edited with it.</summary>
        public ObservableCollection<object> ChildModels => childModels ?? (childModels = new ObservableCollection<object>());

        /// <summary>The result of the last <see cref="ValidateModel"/>.</summary>
        public ValidationResult ValidationResult { get; private set; }

        /// <summary>True when the last validation found errors.</summary>
        public bool HasErrors => ValidationResult != null && !ValidationResult.IsValid;

        /// <summary>Status text the node shows next to its title; empty while there is none.</summary>
        public string StatusData { get; set; }

        /// <summary>How many setup tabs the node's editor shows.</summary>
        public int SetupTabsCount { get; set; }

        /// <summary>Adds the node's code to the script.</summary>
        public abstract void BuildScript(IScriptBuilder scriptBuilder);

        /// <summary>Returns a copy of the node.</summary>
        public abstract Node CopyNode();

        /// <summary>Whether <paramref name="branchNode"/> may hold this node.</summary>
        public virtual bool CanInsertInside(Node branchNode)
        {
            return branchNode != null && branchNode.IsBranchNode;
        }

        /// <summary>Nodes are equal when they are of the same type and carry the same name.</summary>
        public virtual bool Equals(Node model)
        {
            return model != null && model.GetType() == GetType() && model.Name == Name;
        }

        /// <summary>Validates the node's settings and keeps the result.</summary>
        public void ValidateModel()
        {
            ValidationResult = Validate();
            RaisePropertyChanged(nameof(HasErrors));
        }

        /// <summary>Validates the node's settings.</summary>
        protected virtual ValidationResult Validate()
        {
            return new ValidationResult();
        }

        /// <summary>Copies the base node state into <paramref name="copy"/>.</summary>
        protected virtual void CopyHelper(Node copy)
        {
            copy.Name = Name;
            copy.UserPreferences = UserPreferences;
        }

        /// <summary>Stores a new value and tells listeners; false when the value did not change.</summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        /// <summary>Tells listeners that a property changed.</summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
