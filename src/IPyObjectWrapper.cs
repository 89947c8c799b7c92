/*
 * Calls a named method on a Python.NET PyObject, with arguments given either as a params list or
 * as a PyTuple plus a PyDict of keyword arguments. Each call comes in a plain form and a Procedure
 * form. The AndDispose forms return either nothing or a value converted to T, while InvokeMethod
 * and InvokeMethodProcedure return the raw PyObject.
 */
using Python.Runtime;

namespace RICBox.Product.R_RAA2S425x
{
    public interface IPyObjectWrapper
    {
        void InvokeMethodAndDispose(PyObject pyObject, string functionName, params PyObject[] args);
        void InvokeMethodAndDispose(PyObject pyObject, string functionName, PyTuple args, PyDict kwargs);

        void InvokeMethodAndDisposeProcedure(PyObject pyObject, string functionName, params PyObject[] args);
        void InvokeMethodAndDisposeProcedure(PyObject pyObject, string functionName, PyTuple args, PyDict kwargs);

        T InvokeMethodAsTAndDispose<T>(PyObject pyObject, string functionName, params PyObject[] args);

        T InvokeMethodAsTAndDispose<T>(PyObject pyObject, string functionName, PyTuple args, PyDict kwargs);

        T InvokeMethodAsTAndDisposeProcedure<T>(PyObject pyObject, string functionName, params PyObject[] args);

        T InvokeMethodAsTAndDisposeProcedure<T>(PyObject pyObject, string functionName, PyTuple args, PyDict kwargs);
        
        PyObject InvokeMethod(PyObject pyObject, string name, params PyObject[] args);
        PyObject InvokeMethodProcedure(PyObject pyObject, string name, params PyObject[] args);
    }
}
