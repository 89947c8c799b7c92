/*
 * Exposes an RAA2S425x device, held as a Python object, to .NET callers as async methods. Each
 * public async method follows one pattern: Task.Run moves the work off the calling thread,
 * _ra.SafeExecute wraps it, Invoke wraps it again, and PyWrp calls one named Python method on
 * PythonObject, with arguments converted by ToPython. Methods that return a value pass a bool,
 * string or int back out through the same three layers. CreateProduct builds the Python object by
 * running Python code in a scope with the part number and hardware revision. OnDispose disconnects
 * before the base class disposes.
 */
using Python.Runtime;
using ElmerexNET.Core.Python;
using System;
using System.Threading.Tasks;

namespace RICBox.Product.R_RAA2S425x
{
    /// <summary>
    /// PythonObject, Invoke, Disconnect and the CreateProduct and OnDispose hooks are not declared
    /// here and are reached through the Core.Product base.
    /// </summary>
    public class Raa2s425x : Core.Product, IRaa2s425x
    {
        /// <summary>
        /// Internal and writable, so code in the same assembly can swap the wrapper that every
        /// device call below goes through.
        /// </summary>
        internal IPyObjectWrapper PyWrp = new PyObjectWrapper();
        /// <summary>
        /// The string.Empty initializer is always overwritten by the constructor, so a null
        /// argument is stored here as null.
        /// </summary>
        private readonly string _partNumber = string.Empty;
        private readonly string _hardwareRevision = string.Empty;
        /// <summary>
        /// Every public device call is passed to this object's SafeExecute; it is created per
        /// instance and cannot be replaced.
        /// </summary>
        private readonly IResourceAccess _ra = new ResourceAccess();

        /// <summary>
        /// Both values go to the base constructor first and are then kept unchanged. PartNumber can
        /// therefore return null, even though CreateProduct sends an empty string to Python in that
        /// case.
        /// </summary>
        public Raa2s425x(string partNumber, string hardwareRevision) : base(partNumber, hardwareRevision)
        {
            _partNumber = partNumber;
            _hardwareRevision = hardwareRevision;
        }

        public string PartNumber => _partNumber;

        public string HardwareRevision => _hardwareRevision;

        /// <summary>
        /// Calls enter_command_mode with no arguments. The returned Task completes once the Python
        /// call returns, and any exception that leaves SafeExecute is rethrown at the await.
        /// </summary>
        public virtual async Task EnterCommandMode()
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "enter_command_mode");
                    });
                });
            });
        }

        /// <summary>
        /// Same pattern as EnterCommandMode, calling enter_normal_mode; the class tracks no mode
        /// state, so the order of mode switches is left to the caller.
        /// </summary>
        public virtual async Task EnterNormalMode()
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "enter_normal_mode");
                    });
                });
            });
        }
        /// <summary>
        /// Calls read_output_without_write; the method returns no value, so the caller gets no data
        /// back from this call.
        /// </summary>
        public virtual async Task ReadOutputWithoutWrite()
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "read_output_without_write");
                    });
                });
            });
        }

        /// <summary>
        /// memory is passed as a single Python string; the overload below sends the same method two
        /// more positional arguments.
        /// </summary>
        public virtual async Task ReadMemory(string memory)
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "read_memory", memory.ToPython());
                    });
                });
            });
        }

        /// <summary>
        /// Same Python method as the one-argument overload, with offset and count converted to
        /// Python ints and passed positionally after memory, in that order.
        /// </summary>
        public virtual async Task ReadMemory(string memory, int offset, int count)
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "read_memory", memory.ToPython(), offset.ToPython(), count.ToPython());
                    });
                });
            });
        }

        /// <summary>
        /// Sends memory as the only positional argument to overwrite_virtual_memory.
        /// </summary>
        public virtual async Task OverwriteVirtualMemory(string memory)
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "overwrite_virtual_memory", memory.ToPython());
                    });
                });
            });
        }

        /// <summary>
        /// Like the overload above, but offset and count follow memory as positional ints; for
        /// example (m, 4, 2) calls overwrite_virtual_memory(m, 4, 2).
        /// </summary>
        public virtual async Task OverwriteVirtualMemory(string memory, int offset, int count)
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "overwrite_virtual_memory", memory.ToPython(), offset.ToPython(), count.ToPython());
                    });
                });
            });
        }
        /// <summary>
        /// averaging_option defaults to 0 and is sent as the keyword avg_count. enable_zooming and
        /// disable_main_meas_rep are fixed at 1 on every call, so callers cannot change them.
        /// </summary>
        public virtual async Task StartMeasurementCycle(int averaging_option = 0)
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        // An empty args tuple is needed so the keywords can go through the
                        // args/kwargs overload; using disposes both Python objects when the lambda
                        // ends.
                        using var args = new PyTuple();
                        using var kwargs = new PyDict
                        {
                            ["avg_count"] = averaging_option.ToPython(),
                            ["enable_zooming"] = 1.ToPython(),
                            ["disable_main_meas_rep"] = 1.ToPython()
                        };
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "start_meas_cycle", args, kwargs);
                    });
                });
            });
        }

        /// <summary>
        /// start_cycle_shadow gets the single positional argument 1 on every call.
        /// </summary>
        public virtual async Task StartCycleShadow()
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "start_cycle_shadow", 1.ToPython());
                    });
                });
            });
        }

        /// <summary>
        /// Calls stop_run with no arguments.
        /// </summary>
        public virtual async Task StopRun()
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "stop_run");
                    });
                });
            });
        }
        /// <summary>
        /// The bool from run_xsoc_adj is returned through Invoke, SafeExecute and Task.Run. What
        /// the caller receives when SafeExecute handles a failure is decided by that call, not
        /// here.
        /// </summary>
        public virtual async Task<bool> RunXsocAdj()
        {
            return await Task.Run(() =>
            {
                return _ra.SafeExecute(() =>
                {
                    return Invoke(() =>
                    {
                        return PyWrp.InvokeMethodAsTAndDisposeProcedure<bool>(PythonObject, "run_xsoc_adj");
                    });
                });
            });
        }

        /// <summary>
        /// recipient_name is sent every time, while pga_gain and temperature_recipient_name are
        /// added only when not null, so they are simply absent from kwargs otherwise. For example
        /// StartMeasBrsc("a") sends one keyword and StartMeasBrsc("a", "x") sends two.
        /// </summary>
        public virtual async Task StartMeasBrsc(string recipientName, string pgaGain = null, string temperatureRecipientName = null)
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        using var args = new PyTuple();
                        using var kwargs = new PyDict();
                        kwargs["recipient_name"] = recipientName.ToPython();
                        if (pgaGain != null)
                        {
                            kwargs["pga_gain"] = pgaGain.ToPython();
                        }

                        if (temperatureRecipientName != null)
                        {
                            kwargs["temperature_recipient_name"] = temperatureRecipientName.ToPython();
                        }
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "start_meas_brsc", args, kwargs);
                    });
                });
            });
        }

        /// <summary>
        /// Calls acquire_initial_cmv_data with no arguments.
        /// </summary>
        public virtual async Task AcquireInitialCmvData()
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "acquire_initial_cmv_data");
                    });
                });
            });
        }

        /// <summary>
        /// t and p are sent only when both are given. If either is null, acquire_cmv_data is called
        /// with no arguments and the other value is dropped, so AcquireCmvData("25", null) behaves
        /// like AcquireCmvData().
        /// </summary>
        public virtual async Task AcquireCmvData(string t = null, string p = null)
        {
            if (t == null || p == null)
            {
                await Task.Run(() =>
                {
                    _ra.SafeExecute(() =>
                    {
                        Invoke(() =>
                        {
                            PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "acquire_cmv_data");
                        });
                    });
                });
            }
            else
            {
                await Task.Run(() =>
                {
                    _ra.SafeExecute(() =>
                    {
                        Invoke(() =>
                        {
                            PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "acquire_cmv_data", t.ToPython(), p.ToPython());
                        });
                    });
                });
            }
        }

        /// <summary>
        /// Calls apply_afe_gain_check_setting with no arguments.
        /// </summary>
        public virtual async Task ApplyAfeGainCheckSetting()
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "apply_afe_gain_check_setting");
                    });
                });
            });
        }
        /// <summary>
        /// Returns the string produced by write_shadow; the overload below passes offset and count
        /// to the same Python method.
        /// </summary>
        public virtual async Task<string> WriteShadow()
        {
            return await Task.Run(() =>
            {
                return _ra.SafeExecute(() =>
                {
                    return Invoke(() =>
                    {
                        return PyWrp.InvokeMethodAsTAndDisposeProcedure<string>(PythonObject, "write_shadow");
                    });
                });
            });
        }

        /// <summary>
        /// offset and count are passed positionally in that order, and the string result comes back
        /// through the same wrapping layers.
        /// </summary>
        public virtual async Task<string> WriteShadow(int offset, int count)
        {
            return await Task.Run(() =>
            {
                return _ra.SafeExecute(() =>
                {
                    return Invoke(() =>
                    {
                        return PyWrp.InvokeMethodAsTAndDisposeProcedure<string>(PythonObject, "write_shadow", offset.ToPython(), count.ToPython());
                    });
                });
            });
        }

        /// <summary>
        /// Calls copy_shadow_to_nvm; CopyNVMToShadow below calls copy_nvm_to_shadow. The class
        /// keeps no state between them, so callers decide the order.
        /// </summary>
        public virtual async Task CopyShadowToNVM()
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "copy_shadow_to_nvm");
                    });
                });
            });
        }

        public virtual async Task CopyNVMToShadow()
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "copy_nvm_to_shadow");
                    });
                });
            });
        }

        /// <summary>
        /// Uses InvokeMethodAndDispose instead of the Procedure variant used by most methods here.
        /// It sends calibrationType under the keyword CalibrationType, with an empty positional
        /// tuple.
        /// </summary>
        public virtual async Task Calibrate(string calibrationType)
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        using var args = new PyTuple();
                        using var kwargs = new PyDict();
                        kwargs["CalibrationType"] = calibrationType.ToPython();
                        PyWrp.InvokeMethodAndDispose(PythonObject, "calibrate", args, kwargs);
                    });
                });
            });
        }

        /// <summary>
        /// Calls analog_read with the fixed positional argument 10 and returns the result as an
        /// int; the overload below adds metadata as a second argument.
        /// </summary>
        public virtual async Task<int> ReadAnalog()
        {
            return await Task.Run(() =>
            {
                return _ra.SafeExecute(() =>
                {
                    return Invoke(() =>
                    {
                        return PyWrp.InvokeMethodAsTAndDisposeProcedure<int>(PythonObject, "analog_read", 10.ToPython());
                    });
                });
            });
        }

        /// <summary>
        /// For example ReadAnalog("x") calls analog_read(10, "x") and returns its int result.
        /// </summary>
        public virtual async Task<int> ReadAnalog(string metadata)
        {
            return await Task.Run(() =>
            {
                return _ra.SafeExecute(() =>
                {
                    return Invoke(() =>
                    {
                        return PyWrp.InvokeMethodAsTAndDisposeProcedure<int>(PythonObject, "analog_read", 10.ToPython(), metadata.ToPython());
                    });
                });
            });
        }

        /// <summary>
        /// valueToSet is passed to set_dac as is; no range check is done on the .NET side.
        /// </summary>
        public virtual async Task SetDAC(int valueToSet)
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "set_dac", valueToSet.ToPython());
                    });
                });
            });
        }

        /// <summary>
        /// isAnalog is converted to a Python bool and passed to switch_analog_interface.
        /// </summary>
        public virtual async Task SwitchAnalog(bool isAnalog)
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDisposeProcedure(PythonObject, "switch_analog_interface", isAnalog.ToPython());
                    });
                });
            });
        }

        /// <summary>
        /// Calls dump_memory with three positional arguments: path, the fixed format string "ini",
        /// and memoryType. Like Calibrate, it uses InvokeMethodAndDispose.
        /// </summary>
        public virtual async Task SaveDump(string path, string memoryType)
        {
            await Task.Run(() =>
            {
                _ra.SafeExecute(() =>
                {
                    Invoke(() =>
                    {
                        PyWrp.InvokeMethodAndDispose(PythonObject, "dump_memory", path.ToPython(), "ini".ToPython(), memoryType.ToPython());
                    });
                });
            });
        }

        /// <summary>
        /// Returns the string that load_dump produces for path, using InvokeMethodAsTAndDispose
        /// rather than the Procedure variant.
        /// </summary>
        public virtual async Task<string> LoadDump(string path)
        {
            return await Task.Run(() =>
            {
                return _ra.SafeExecute(() =>
                {
                    return Invoke(() =>
                    {
                        return PyWrp.InvokeMethodAsTAndDispose<string>(PythonObject, "load_dump", path.ToPython());
                    });
                });
            });
        }
        /// <summary>
        /// Runs inside PythonObjectContainer.Env.Invoke, which supplies the scope. It imports the
        /// Python class, binds the two values as Python variables, builds the device, and returns
        /// the evaluated object.
        /// </summary>
        protected override PyObject CreateProduct(string partNumber, string hardwareRevision)
        {
            return PythonObjectContainer.Env.Invoke(scope =>
            {
                scope.Exec("from r_drv_raa2s425x.device_abstraction.raa2s425x import Raa2s425x");
                // Null becomes an empty string here, so Python always receives a str for both
                // variables.
                scope.Set("part_number", partNumber ?? string.Empty);
                scope.Set("hardware_revision", hardwareRevision ?? string.Empty);
                // create_device builds the device from the two values and its result is passed to
                // the Raa2s425x constructor; the variable name raa2s425x must match the Eval on
                // the next line.
                scope.Exec("raa2s425x = Raa2s425x(Raa2s425x.create_device(part_number, hardware_revision))");
                return scope.Eval("raa2s425x");
            });
        }

        /// <summary>
        /// Disconnect runs first, before the base class disposes its own state.
        /// </summary>
        protected override void OnDispose()
        {
            Disconnect();
            base.OnDispose();
        }
    }
}
