/*
 * Abstract node for a WPF tree. Each node holds an observable list of children and a back-link to
 * its parent. It raises PropertyChanged only when its expanded or selected state actually changes,
 * so bound tree containers follow the real state. Parent is set only through AddChild, and the
 * path and container helpers rely on it when they walk upward from a node.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;

namespace TelvoVex.UI.EditorPanel
{
    public abstract class BaseTreeViewItem : INotifyPropertyChanged
    {
        // Attributes
        bool _isExpanded;

        bool _isSelected;

        // Events
        public event PropertyChangedEventHandler PropertyChanged;

        // Properties
        public ObservableCollection<BaseTreeViewItem> Items { get; private set; }

        public BaseTreeViewItem Parent { get; private set; }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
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

        public abstract string Name { get; }

        public abstract ImageSource IconSource { get; set; }

        // Constructors
        public BaseTreeViewItem()
        {
            Items = new ObservableCollection<BaseTreeViewItem>();
        }

        // Methods
        protected void NotifyPropertyChanged(string propName)
        {
            // Raising is skipped when no handler is attached. Subclasses call this for their own
            // properties too.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Requires Parent to have been set by AddChild. A root node has a null Parent, so this
        /// call throws NullReferenceException on it.
        /// </summary>
        public void RemoveSelf()
        {
            Parent.Items.Remove(this);
        }

        public void AddChild(BaseTreeViewItem child)
        {
            // Links both directions: the child joins Items and points back here, so upward walks
            // from the child reach this node.
            Items.Add(child);
            child.Parent = this;
        }
    }
}
