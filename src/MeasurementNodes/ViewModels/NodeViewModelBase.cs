using System.ComponentModel;
using System.Runtime.CompilerServices;
using PrisaDex.MCSPlatform.Models;
using Prism.Regions;

namespace PrisaDex.MeasurementNodes.ViewModels
{
    /// <summary>
    /// The view model of a node view: the host navigates to the view with the node to edit under
    /// <see cref="NodeParameterKey"/>, and the view binds to the node's settings through
    /// <see cref="Node"/>.
    /// </summary>
    /// <typeparam name="TNode">The node type the view edits.</typeparam>
    public abstract class NodeViewModelBase<TNode> : INotifyPropertyChanged, INavigationAware
        where TNode : Node
    {
        /// <summary>
        /// The navigation parameter that carries the node.
        /// </summary>
        public const string NodeParameterKey = "Node";

        private TNode node;

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The node being edited.
        /// </summary>
        public TNode Node
        {
            get => node;
            private set
            {
                node = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Takes the node to edit from the navigation parameters.
        /// </summary>
        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            Node = (TNode)navigationContext.Parameters[NodeParameterKey];
        }

        /// <summary>
        /// Tells the view that a property changed.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
