/*
 * Abstract node model for a WPF tree: each node holds an observable list of children and a link to
 * its parent, and raises PropertyChanged only when its expanded or selected flag really changes,
 * so a bound view can follow those flags. Children should be attached through AddChild, the only
 * place Parent is set; adding to Items directly leaves the child's Parent null. Subclasses supply
 * the name, which ToString also returns, and the icon.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;

namespace TelvoVex.UI.EditorPanel
{
    public abstract class BaseTreeViewItem : INotifyPropertyChanged
    {
        #region Fields

        private bool _isExpanded;
        private bool _isSelected;

        #endregion

        #region Properties

        public ObservableCollection<BaseTreeViewItem> Items { get; private set; }
        public BaseTreeViewItem Parent { get; private set; }
        public abstract string Name { get; }
        public abstract ImageSource IconSource { get; set; }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                // Setting the current value again raises no event.
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    NotifyPropertyChanged("IsExpanded");
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    NotifyPropertyChanged("IsSelected");
                }
            }

        }

        #endregion

        #region Construction

        public BaseTreeViewItem()
        {
            Items = new ObservableCollection<BaseTreeViewItem>();
        }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscribers this does nothing.
        /// </summary>
        protected void NotifyPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        #endregion

        #region ToString

        public override string ToString()
        {
            return Name;
        }

        #endregion

        #region Operations

        /// <summary>
        /// Needs a node attached through AddChild, since it goes through Parent; Parent itself is
        /// not cleared and still points to the old parent.
        /// </summary>
        public void RemoveSelf()
        {
            Parent.Items.Remove(this);
        }

        /// <summary>
        /// The child is not removed from any earlier parent's Items, so calling this for a node
        /// that already has a parent lists it under both.
        /// </summary>
        public void AddChild(BaseTreeViewItem child)
        {
            Items.Add(child);
            child.Parent = this;
        }

        #endregion

    }
}
