// Stand-in for the host's SDK RICBox.Core.ViewModels (not served here): the product view model
// base, backed by the Python driver object. Its fields, their values and the memory diffs are the
// driver's: a field reads its value live from the driver, SetAndLock writes it there, and the
// driver's change callback raises PropertyChanged on the field.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Numerics;
using ElmerexNET.Core;
using ElmerexNET.Core.Events;
using Python.Runtime;
using RICBox.Core.Events;
using Stylet;

namespace RICBox.Core.ViewModels
{
    public class DataFieldOption
    {
        public object Value { get; init; }
        public string Display { get; init; }
    }

    public interface IDataFieldLiveVM : INotifyPropertyChanged
    {
        string CanonicalName { get; }
        string DisplayName { get; }
        string Description { get; }
        object ValueAsType { get; }
        object MinValue { get; }
        object MaxValue { get; }
        object DefaultValue { get; }
        bool HasOptions { get; }
        IList<DataFieldOption> Options { get; }
        /// <summary>A register field of a memory, not a setting of the tool.</summary>
        bool IsBitSet { get; }
        bool IsSingleBit { get; }
        /// <summary>False for a reserved bit range.</summary>
        bool IsActive { get; }
        /// <summary>The value is outside the field's minimum and maximum.</summary>
        bool IsAnyViolationAnError { get; }
        /// <summary>Writes the value to the driver; false when the driver refused it.</summary>
        bool SetAndLock(object value);
    }

    public class DataFieldLiveVM : PropertyChangedBase, IDataFieldLiveVM
    {
        private readonly IProduct _product;

        public DataFieldLiveVM(IProduct product, string canonicalName)
        {
            _product = product;
            CanonicalName = canonicalName;
            product.Invoke(() =>
            {
                using PyObject info = product.PythonObject.InvokeMethod("field_info", new PyString(canonicalName));
                DisplayName = info["display_name"].As<string>();
                Description = info["description"].As<string>();
                MinValue = info["min"].AsManagedObject(typeof(object));
                MaxValue = info["max"].AsManagedObject(typeof(object));
                DefaultValue = info["default"].AsManagedObject(typeof(object));
                IsBitSet = info["is_bit_set"].As<bool>();
                IsSingleBit = info["is_single_bit"].As<bool>();
                IsActive = info["is_active"].As<bool>();
                Options = info["options"].As<PyObject[]>()
                    .Select(o => new DataFieldOption { Value = o[0].AsManagedObject(typeof(object)), Display = o[1].As<string>() })
                    .ToList();
            });
        }

        public string CanonicalName { get; }
        public string DisplayName { get; private set; }
        public string Description { get; private set; }
        public object MinValue { get; private set; }
        public object MaxValue { get; private set; }
        public object DefaultValue { get; private set; }
        public bool IsBitSet { get; private set; }
        public bool IsSingleBit { get; private set; }
        public bool IsActive { get; private set; }
        public bool HasOptions => Options.Count > 0;
        public IList<DataFieldOption> Options { get; private set; }

        public object ValueAsType => _product.Invoke(() =>
        {
            using PyObject value = _product.PythonObject.InvokeMethod("get", new PyString(CanonicalName));
            return value.IsNone() ? null : value.AsManagedObject(typeof(object));
        });

        public bool IsAnyViolationAnError =>
            _product.Invoke(() => _product.PythonObject.InvokeMethodAsTAndDispose<bool>("violates", new PyString(CanonicalName)));

        public bool SetAndLock(object value) =>
            _product.Invoke(() => _product.PythonObject.InvokeMethodAsTAndDispose<bool>("set", new PyString(CanonicalName), value.ToPython()));

        internal void RaiseValueChanged() => NotifyOfPropertyChange(nameof(ValueAsType));
    }

    /// <summary>A run of a memory where the tool's virtual copy differs from the device.</summary>
    public class MemoryDiff
    {
        public string MemType { get; init; }
        public int Offset { get; init; }
        public IList<int> VmValue { get; init; }
        public IList<int> DeviceValue { get; init; }
    }

    public class DiffsVM
    {
        private readonly Func<IProduct> _product;

        public DiffsVM(Func<IProduct> product)
        {
            _product = product;
        }

        public IEnumerable<MemoryDiff> AllDiffs => _product() is not IProduct product
            ? Enumerable.Empty<MemoryDiff>()
            : product.Invoke(() =>
            {
                using PyObject diffs = product.PythonObject.InvokeMethod("diffs");
                return diffs.As<PyObject[]>().Select(d => new MemoryDiff
                {
                    MemType = d["mem_type"].As<string>(),
                    Offset = d["offset"].As<int>(),
                    VmValue = d["vm_value"].As<int[]>(),
                    DeviceValue = d["device_value"].As<int[]>()
                }).ToList();
            });
    }

    public class OverviewItemVM
    {
        public string Name { get; init; }
        public string Value { get; init; }
    }

    public interface IProductVM : INotifyPropertyChanged, IDisposable
    {
        IProduct Product { get; }
        IUiServices Ui { get; set; }
        IEventAgg EventAggregator { get; set; }
        bool IsConnected { get; }
        IReadOnlyDictionary<string, IDataFieldLiveVM> DataFieldMap { get; }
        ObservableCollection<IDataFieldLiveVM> DataFields { get; }
        DiffsVM Diffs { get; }
        IList<string> References { get; }
        string DriverInfo { get; }
        IList<OverviewItemVM> Overview { get; }
        void Initialize(IProduct p);
        bool Connect(IConnectionSettings connectionSettings);
        bool ConnectWithCustomConnectionSettings();
        void Disconnect();
        void RefreshOverview();

        // The host's read-all, write-all and register buttons call these.
        void ReadAll();
        void WriteAll();
        BigInteger ReadRegister(int offset, string memoryName = null, string deviceId = null);
        void WriteRegister(int offset, string memoryName = null, string deviceId = null);
    }

    public class ProductVM : PropertyChangedBase, IProductVM
    {
        private readonly Dictionary<string, IDataFieldLiveVM> _dataFieldMap = new();
        private Action<string> _onFieldChanged;

        public ProductVM()
        {
            Diffs = new DiffsVM(() => Product);
        }

        public IProduct Product { get; private set; }

        /// <summary>The host's UI services, set by the host when it takes the view model.</summary>
        public IUiServices Ui { get; set; }

        /// <summary>The host's event aggregator, set by the host when it takes the view model.</summary>
        public IEventAgg EventAggregator { get; set; }

        public bool IsConnected { get; private set; }

        public IReadOnlyDictionary<string, IDataFieldLiveVM> DataFieldMap => _dataFieldMap;

        public ObservableCollection<IDataFieldLiveVM> DataFields { get; } = new();

        public DiffsVM Diffs { get; }

        public IList<string> References { get; } = new List<string>();

        /// <summary>The driver module the product runs on.</summary>
        public string DriverInfo => Product?.Invoke(() => Product.PythonObject.GetAttr("__module__").As<string>());

        public IList<OverviewItemVM> Overview { get; private set; } = new List<OverviewItemVM>();

        public virtual void Initialize(IProduct p)
        {
            Product = p;
            string[] names = p.Invoke(() => p.PythonObject.InvokeMethod("field_names").As<string[]>());
            foreach (string name in names)
            {
                var field = new DataFieldLiveVM(p, name);
                _dataFieldMap[name] = field;
                DataFields.Add(field);
            }

            // Kept in a field so the driver's reference to the callback stays alive.
            _onFieldChanged = name =>
            {
                if (_dataFieldMap.TryGetValue(name, out IDataFieldLiveVM field))
                    ((DataFieldLiveVM)field).RaiseValueChanged();
            };
            p.Invoke(() => p.PythonObject.InvokeMethodAndDispose("add_listener", _onFieldChanged.ToPython()));
        }

        public bool Connect(IConnectionSettings connectionSettings)
        {
            IsConnected = Product.Connect(connectionSettings);
            EventAggregator?.Publish(new ConnectionChanged(IsConnected));
            RaisePropertyChanged(nameof(IsConnected));
            return IsConnected;
        }

        /// <summary>Connects with the settings the driver holds in its own fields.</summary>
        public bool ConnectWithCustomConnectionSettings() => Connect(null);

        public void Disconnect()
        {
            Product.Disconnect();
            IsConnected = false;
            EventAggregator?.Publish(new ConnectionChanged(IsConnected));
            RaisePropertyChanged(nameof(IsConnected));
        }

        public void RefreshOverview() =>
            Overview = DataFields.Select(f => new OverviewItemVM { Name = f.DisplayName, Value = f.ValueAsType?.ToString() }).ToList();

        public void RaisePropertyChanged(string propertyName) => NotifyOfPropertyChange(propertyName);

        public void RaisePropertyChanged<T>(Expression<Func<T>> property) => NotifyOfPropertyChange(property);

        public virtual void Dispose()
        {
        }

        // A product view model that offers memory access implements these itself.
        void IProductVM.ReadAll() => throw new NotSupportedException();
        void IProductVM.WriteAll() => throw new NotSupportedException();
        BigInteger IProductVM.ReadRegister(int offset, string memoryName, string deviceId) => throw new NotSupportedException();
        void IProductVM.WriteRegister(int offset, string memoryName, string deviceId) => throw new NotSupportedException();
    }
}
