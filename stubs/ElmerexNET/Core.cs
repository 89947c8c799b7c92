// Stand-in for the maker's framework ElmerexNET.Core (not served here): the dialog, event,
// logging, plug-in and path types the plug-in and the host stand-in call, written from those calls.
using System.Collections.Concurrent;

namespace ElmerexNET.Core
{
    public interface IMessageBoxService
    {
        void ShowMessage(string message, string caption);
        void ShowAlert(string message, string caption);
        void ShowError(string message, string caption);
    }

    /// <summary>File dialogs; a cancelled dialog gives null.</summary>
    public interface IIODialogService
    {
        string ShowSaveDialog(string title, string fileName, string filter);
        string ShowOpenDialog(string title, string fileName, string filter);
    }

    public interface IDispatcherService
    {
        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        void Send(Action action);
        /// <summary>Queues the action on the UI thread without waiting.</summary>
        void Post(Action action);
    }

    /// <summary>The UI services the host hands to its view models.</summary>
    public interface IUiServices
    {
        IMessageBoxService MessageBox { get; }
        IIODialogService IODialog { get; }
        IDispatcherService Dispatcher { get; }
    }
}

namespace ElmerexNET.Core.Events
{
    public interface IHandleEvent<in TEvent>
    {
        void Handle(TEvent e);
    }

    public interface IEventAgg
    {
        void Subscribe(object subscriber);
        void Unsubscribe(object subscriber);
        void Publish(object e);
    }

    /// <summary>Delivers each published event to every subscriber that handles its type.</summary>
    public class EventAgg : IEventAgg
    {
        private readonly ConcurrentDictionary<object, bool> _subscribers = new();

        public void Subscribe(object subscriber) => _subscribers[subscriber] = true;

        public void Unsubscribe(object subscriber) => _subscribers.TryRemove(subscriber, out _);

        public void Publish(object e)
        {
            var handlerType = typeof(IHandleEvent<>).MakeGenericType(e.GetType());
            foreach (var subscriber in _subscribers.Keys.Where(handlerType.IsInstanceOfType))
                handlerType.GetMethod(nameof(IHandleEvent<object>.Handle)).Invoke(subscriber, new[] { e });
        }
    }
}

namespace ElmerexNET.Core.Logging
{
    /// <summary>Where the host sends the Python driver's log; the plug-in only hands it on.</summary>
    public interface IPythonLogProvider
    {
    }
}

namespace ElmerexNET.Core.IO
{
    public static class DefaultPaths
    {
        /// <summary>
        /// The folder of the product plug-ins' own files: the RICBOX_PRODUCT_PLUGIN_PATH setting,
        /// else RICBox/ProductPlugins under the user's local application data.
        /// </summary>
        public static string RICBoxProductPluginPath =>
            Environment.GetEnvironmentVariable("RICBOX_PRODUCT_PLUGIN_PATH")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RICBox", "ProductPlugins");
    }
}
