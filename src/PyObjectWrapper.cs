/*
 * Wraps PyObject invocation helpers in an instance class so callers can depend on
 * IPyObjectWrapper. Plain methods forward the target, function name and arguments unchanged. Each
 * Procedure variant first reads the object's "procedures" attribute, calls the function on that
 * attribute instead, and disposes the attribute once the call returns.
 */
using Python.Runtime;

namespace RICBox.Product.R_RAA2S425x
{
    public class PyObjectWrapper : IPyObjectWrapper
    {
        /// <summary>
        /// This attribute name is read by each Procedure variant before the function call.
        /// </summary>
        private const string PROCEDURES = "procedures";

        public void InvokeMethodAndDispose(PyObject pyObject, string functionName, params PyObject[] args)
        {
            pyObject.InvokeMethodAndDispose(functionName, args);
        }

        public void InvokeMethodAndDispose(PyObject pyObject, string functionName, PyTuple args, PyDict kwargs)
        {
            pyObject.InvokeMethodAndDispose(functionName, args, kwargs);
        }

        public void InvokeMethodAndDisposeProcedure(PyObject pyObject, string functionName, params PyObject[] args)
        {
            using PyObject attrProcedures = pyObject.GetAttr(PROCEDURES);
            // The using declaration disposes attrProcedures only after this call has finished, so
            // the call always runs on a live object.
            InvokeMethodAndDispose(attrProcedures, functionName, args);
        }

        public void InvokeMethodAndDisposeProcedure(PyObject pyObject, string functionName, PyTuple args, PyDict kwargs)
        {
            using PyObject attrProcedures = pyObject.GetAttr(PROCEDURES);
            InvokeMethodAndDispose(attrProcedures, functionName, args, kwargs);
        }

        public T InvokeMethodAsTAndDispose<T>(PyObject pyObject, string functionName, params PyObject[] args)
        {
            return pyObject.InvokeMethodAsTAndDispose<T>(functionName, args);
        }

        public T InvokeMethodAsTAndDispose<T>(PyObject pyObject, string functionName, PyTuple args, PyDict kwargs)
        {
            return pyObject.InvokeMethodAsTAndDispose<T>(functionName, args, kwargs);
        }

        public T InvokeMethodAsTAndDisposeProcedure<T>(PyObject pyObject, string functionName, params PyObject[] args)
        {
            using PyObject attrProcedures = pyObject.GetAttr(PROCEDURES);
            // The converted result is produced before attrProcedures is disposed, so the returned
            // value does not depend on the attribute staying alive.
            return InvokeMethodAsTAndDispose<T>(attrProcedures, functionName, args);
        }

        public T InvokeMethodAsTAndDisposeProcedure<T>(PyObject pyObject, string functionName, PyTuple args, PyDict kwargs)
        {
            using PyObject attrProcedures = pyObject.GetAttr(PROCEDURES);
            return InvokeMethodAsTAndDispose<T>(attrProcedures, functionName, args, kwargs);
        }

        /// <summary>
        /// Unlike the other methods, this one returns the raw PyObject and disposes nothing, so the
        /// caller owns the result.
        /// </summary>
        public PyObject InvokeMethod(PyObject pyObject, string name, params PyObject[] args)
        {
            return pyObject.InvokeMethod(name, args);
        }

        public PyObject InvokeMethodProcedure(PyObject pyObject, string name, params PyObject[] args)
        {
            using PyObject attrProcedures = pyObject.GetAttr(PROCEDURES);
            // Only the fetched attribute is disposed here. The returned PyObject is left to the
            // caller.
            return InvokeMethod(attrProcedures, name, args);
        }
    }
}
