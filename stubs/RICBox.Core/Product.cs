// Stand-in for the host's SDK RICBox.Core (not served here): the product base class that owns the
// Python driver object, and the plug-in base the host loads. Connect, disconnect and probe go to
// the driver object's own connect, power_off and probe.
using ElmerexNET.Core.Events;
using ElmerexNET.Core.Logging;
using Python.Runtime;

namespace RICBox.Core
{
    /// <summary>What the host connects with; the driver keeps its own adapter settings.</summary>
    public interface IConnectionSettings
    {
    }

    public interface IProduct : IDisposable
    {
        PyObject PythonObject { get; }
        bool Connect(IConnectionSettings connectionSettings);
        void Disconnect();
        void Probe();
        void Invoke(Action action);
        T Invoke<T>(Func<T> function);
    }

    public abstract class Product : IProduct
    {
        protected Product(string partNumber, string hardwareRevision)
        {
            PythonObject = CreateProduct(partNumber, hardwareRevision);
        }

        public PyObject PythonObject { get; }

        /// <summary>Runs the action while holding the GIL.</summary>
        public void Invoke(Action action)
        {
            using (Py.GIL())
            {
                action();
            }
        }

        public T Invoke<T>(Func<T> function)
        {
            using (Py.GIL())
            {
                return function();
            }
        }

        /// <summary>True when the driver reached the device.</summary>
        public bool Connect(IConnectionSettings connectionSettings) =>
            Invoke(() => PythonObject.InvokeMethodAsTAndDispose<bool>("connect"));

        public void Disconnect() => Invoke(() => PythonObject.InvokeMethodAndDispose("power_off"));

        public void Probe() => Invoke(() => PythonObject.InvokeMethodAndDispose("probe"));

        public void Dispose() => OnDispose();

        protected abstract PyObject CreateProduct(string partNumber, string hardwareRevision);

        protected virtual void OnDispose() => Invoke(() => PythonObject.Dispose());
    }

    public class ProductPluginConfig
    {
        public string PartNumber { get; set; }
        public string HardwareRevision { get; set; }
    }

    [Flags]
    public enum ProductPluginScreen
    {
        None = 0,
        Main = 1,
        Wizard = 2,
        Status = 4,
        Overview = 8
    }

    public class HostConfiguration
    {
        public ProductPluginScreen Screens { get; set; }
        public ProductPluginScreen DefaultScreen { get; set; }
        public bool ShowWizardForNewProduct { get; set; }
        public bool HasCustomConnectionSettings { get; set; }
        public bool HideLockButtons { get; set; }
        public Dictionary<string, object> Extra { get; } = new();
    }

    public class RICBoxMenuItem
    {
        public string Header { get; set; }
        public object Icon { get; set; }
        public Action Command { get; set; }
        public List<RICBoxMenuItem> Items { get; set; }
    }

    /// <summary>What the host loads: it initializes the plug-in, asks it for its parts by name and disposes it.</summary>
    public abstract class ProductPluginBase : IDisposable
    {
        protected ProductPluginBase(IPythonLogProvider pythonLogProvider, IEventAgg eventAggregator)
        {
        }

        public virtual void Initialize(ProductPluginConfig config)
        {
        }

        /// <summary>The base knows no names; the plug-in answers them.</summary>
        public virtual object Get(string name) => null;

        public void Dispose() => OnDispose();

        protected virtual void OnDispose()
        {
        }
    }
}

namespace RICBox.Core.Events
{
    public class ConnectionChanged
    {
        public ConnectionChanged(bool isConnected)
        {
            IsConnected = isConnected;
        }

        public bool IsConnected { get; }
    }

    /// <summary>A message for the host's status bar.</summary>
    public class GlobalStatus
    {
        public GlobalStatus(string message, bool isTemporary)
        {
            Message = message;
            IsTemporary = isTemporary;
        }

        public string Message { get; }
        public bool IsTemporary { get; }
    }
}
