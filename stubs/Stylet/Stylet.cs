// Stand-in for the Stylet MVVM library (not served here): the screen, conductor, window manager and
// UI-thread members the plug-in calls, written from those calls. It needs no WPF: there is no UI
// thread here, so Execute runs its action at once.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Stylet
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyOfPropertyChange([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property) =>
            NotifyOfPropertyChange(((MemberExpression)property.Body).Member.Name);

        protected bool SetAndNotify<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            NotifyOfPropertyChange(propertyName);
            return true;
        }
    }

    /// <summary>Closes a child: a conductor, or the window that shows a screen.</summary>
    public interface IChildDelegate
    {
        void CloseItem(object item, bool? dialogResult = null);
    }

    public interface IRequestClose
    {
        void RequestClose(bool? dialogResult = null);
    }

    /// <summary>The lifecycle calls a conductor or the host makes on a screen.</summary>
    public interface IScreenState
    {
        bool IsActive { get; }
        void Activate();
        void Deactivate();
        void Close();
    }

    public interface IScreen : IScreenState, IRequestClose, INotifyPropertyChanged
    {
        string DisplayName { get; set; }
        object Parent { get; set; }
    }

    public class Screen : PropertyChangedBase, IScreen
    {
        private bool _hasBeenActivated;
        private string _displayName;

        public Screen()
        {
            _displayName = GetType().FullName;
        }

        public string DisplayName
        {
            get => _displayName;
            set => SetAndNotify(ref _displayName, value);
        }

        public object Parent { get; set; }

        public bool IsActive { get; private set; }

        public void Activate()
        {
            if (IsActive)
                return;
            IsActive = true;
            if (!_hasBeenActivated)
            {
                _hasBeenActivated = true;
                OnInitialActivate();
            }
            OnActivate();
        }

        public void Deactivate()
        {
            if (!IsActive)
                return;
            IsActive = false;
            OnDeactivate();
        }

        public void Close()
        {
            Deactivate();
            OnClose();
        }

        /// <summary>Asks the parent (a conductor, or the window showing this screen) to close it.</summary>
        public virtual void RequestClose(bool? dialogResult = null) =>
            (Parent as IChildDelegate)?.CloseItem(this, dialogResult);

        protected virtual void OnInitialActivate()
        {
        }

        protected virtual void OnActivate()
        {
        }

        protected virtual void OnDeactivate()
        {
        }

        protected virtual void OnClose()
        {
        }
    }

    public class Conductor<T> where T : class
    {
        public class Collection
        {
            /// <summary>Holds many items; closing it closes them all.</summary>
            public class OneActive : Screen, IChildDelegate
            {
                public OneActive()
                {
                    Items.CollectionChanged += (_, e) =>
                    {
                        if (e.Action == NotifyCollectionChangedAction.Add)
                        {
                            foreach (var item in e.NewItems.OfType<IScreen>())
                                item.Parent = this;
                        }
                    };
                }

                public ObservableCollection<T> Items { get; } = new ObservableCollection<T>();

                public void CloseItem(object item, bool? dialogResult = null)
                {
                    if (item is not T child)
                        return;
                    (child as IScreenState)?.Close();
                    Items.Remove(child);
                }

                protected override void OnClose()
                {
                    foreach (var item in Items.OfType<IScreenState>())
                        item.Close();
                }
            }
        }
    }

    /// <summary>Shows view models as windows; the host hands in its own.</summary>
    public interface IWindowManager
    {
        void ShowWindow(object viewModel);
        bool? ShowDialog(object viewModel);
    }

    public static class Execute
    {
        public static void OnUIThreadSync(Action action) => action();
    }
}
