// Stand-in for the maker's framework ElmerexNET.Core.Python (not served here): one embedded Python
// for the process on the served pythonnet, and the PyObject call helpers the plug-in uses.
using Python.Runtime;

namespace ElmerexNET.Core.Python
{
    public class PythonObjectContainer
    {
        private static readonly Lazy<PythonObjectContainer> _env = new(() => new PythonObjectContainer());

        /// <summary>
        /// Starts Python once for the process (libpython from PYTHONNET_PYDLL, modules from
        /// PYTHONPATH) and releases the GIL, so any thread can take it.
        /// </summary>
        private PythonObjectContainer()
        {
            PythonEngine.Initialize();
            PythonEngine.BeginAllowThreads();
        }

        /// <summary>The process's Python environment.</summary>
        public static PythonObjectContainer Env => _env.Value;

        /// <summary>Runs the function in a fresh scope while holding the GIL.</summary>
        public T Invoke<T>(Func<PyModule, T> function)
        {
            using (Py.GIL())
            using (PyModule scope = Py.CreateScope())
            {
                return function(scope);
            }
        }
    }
}

namespace Python.Runtime
{
    /// <summary>Calls a method by name and releases what it returned.</summary>
    public static class PyObjectExtensions
    {
        public static void InvokeMethodAndDispose(this PyObject pyObject, string name, params PyObject[] args)
        {
            using PyObject result = pyObject.InvokeMethod(name, args);
        }

        public static void InvokeMethodAndDispose(this PyObject pyObject, string name, PyTuple args, PyDict kwargs)
        {
            using PyObject result = pyObject.InvokeMethod(name, args, kwargs);
        }

        public static T InvokeMethodAsTAndDispose<T>(this PyObject pyObject, string name, params PyObject[] args)
        {
            using PyObject result = pyObject.InvokeMethod(name, args);
            return result.As<T>();
        }

        public static T InvokeMethodAsTAndDispose<T>(this PyObject pyObject, string name, PyTuple args, PyDict kwargs)
        {
            using PyObject result = pyObject.InvokeMethod(name, args, kwargs);
            return result.As<T>();
        }
    }
}
