/*
 * Wraps a native motion-control library that is loaded at run time. Initialize loads the library
 * and binds each delegate field in Native to the export with the same name, so it must run before
 * any other member. Each RMAxis holds an opaque native handle made by one of the Create factories.
 * Every native call runs through InvokeNative or RunNative, which ask the library for a recorded
 * error after the call and rethrow it as an Exception carrying line_number and src_file in Data.
 * Instance members also go through InvokeIfAlive or RunIfAlive, which skip the native call once
 * Destroy has marked the object.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace TorneRo.Sdk
{
    public partial class RMAxis
    {
        /// <summary>
        /// Loads the library with the Win32 loader and keeps the module handle in the static
        /// libraryHandle, which all instances share. A relative sdk_path is resolved through the
        /// normal Windows DLL search order.
        /// </summary>
        public static void Initialize(string sdk_path)
        {
            libraryHandle = Kernel32.LoadLibrary(sdk_path);
            // A zero handle means the load failed. The thrown Exception carries no Win32 error
            // code.
            if (libraryHandle == IntPtr.Zero)
                throw new Exception("Failed to load TorneRo.Sdk library");
            // Every public static field of Native that is not an int is treated as a delegate slot
            // and bound to the export with the same name. This makes the field name the contract
            // with the library, and a field with no matching export makes Initialize throw.
            foreach (var field in typeof(Native).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                // GetFields with Public and Static also returns the const fields MAX_STRING_SIZE
                // and MAX_ARRAY_SIZE. Those are ints, and calling SetValue on a literal field
                // throws, so int fields are skipped.
                if (field.FieldType == typeof(int))
                    continue;
                // GetProcAddress exists only in an ANSI form, because export names are byte
                // strings. That is why Kernel32 declares it with CharSet.Ansi.
                var method_ptr = Kernel32.GetProcAddress(libraryHandle, field.Name);
                // field.FieldType is the delegate type, and its UnmanagedFunctionPointer attribute
                // supplies the Cdecl convention for the call. The target is null because every
                // slot is static.
                field.SetValue(null, Marshal.GetDelegateForFunctionPointer(method_ptr, field.FieldType));
            }
        }

        /// <summary>
        /// Wraps a handle returned by a create export. The object counts as alive until Destroy is
        /// called on it.
        /// </summary>
        public RMAxis(IntPtr instance)
        {
            handle = instance;
            destroyed = false;
        }

        /// <summary>
        /// After Destroy this returns default(T) without touching the handle. That gives false for
        /// bool, 0 for numbers, and null for strings, lists and dictionaries. For version_t or
        /// motion_command_t it gives an all-zero struct.
        /// </summary>
        T InvokeIfAlive<T>(Func<T> b)
        {
            if (destroyed)
            {
                return default(T);
            }
            return InvokeNative(b);
        }

        /// <summary>
        /// After Destroy the action is silently skipped, so setters and motion commands become
        /// no-ops instead of throwing.
        /// </summary>
        void RunIfAlive(Action b)
        {
            if (destroyed)
            {
                return;
            }
            RunNative(b);
        }

        /// <summary>
        /// The error check has to come after the call, because the library reports failures by
        /// leaving a record that rm_get_exception returns. When a record exists, the call's result
        /// is discarded.
        /// </summary>
        private static T InvokeNative<T>(Func<T> call)
        {
            T result = call();
            // A zero pointer means the last call recorded no error.
            IntPtr intPtr = Native.rm_get_exception();
            if (intPtr == IntPtr.Zero)
            {
                return result;
            }
            // The record is copied into a managed struct: a 255-byte message, an int line number
            // and a 255-byte source file name, laid out as RawException describes.
            Native.RawException rawException = (Native.RawException)Marshal.PtrToStructure(intPtr, typeof(Native.RawException));
            Exception ex = new Exception(rawException.message);
            // ToManagedException uses the same Data keys, so callers can read both kinds of
            // exception the same way.
            ex.Data["line_number"] = rawException.line_number;
            ex.Data["src_file"] = rawException.src_file;
            throw ex;
        }

        /// <summary>
        /// Void twin of InvokeNative with identical error handling. A change to one of the two
        /// needs the same change in the other.
        /// </summary>
        private static void RunNative(Action call)
        {
            call();
            IntPtr intPtr = Native.rm_get_exception();
            if (intPtr == IntPtr.Zero)
                return;
            Native.RawException rawException = (Native.RawException)Marshal.PtrToStructure(intPtr, typeof(Native.RawException));
            Exception ex = new Exception(rawException.message);
            ex.Data["line_number"] = rawException.line_number;
            ex.Data["src_file"] = rawException.src_file;
            throw ex;
        }

        /// <summary>
        /// Static call that needs no axis instance, but the delegates must already be bound by
        /// Initialize.
        /// </summary>
        public static void SetConfigPath(string path)
        {
            RunNative(delegate
            {
                Native.rm_set_config_path(path);
            });
        }

        /// <summary>
        /// slave_id is narrowed to byte in the default unchecked context, so values above 255 wrap.
        /// For example, 300 becomes 44, which is 300 minus 256.
        /// </summary>
        public static RMAxis CreateModbus(string device, int baudrate, ushort slave_id)
        {
            // When the library records an error during creation, InvokeNative throws before the
            // constructor runs, so no RMAxis ever wraps that handle.
            IntPtr instance = InvokeNative(() => Native.rm_create_modbus_rtu(device, baudrate, (byte)slave_id));
            return new RMAxis(instance);
        }

        /// <summary>
        /// Same narrowing of slave_id as the three-argument overload, plus a port passed to the
        /// RTU-over-TCP export.
        /// </summary>
        public static RMAxis CreateModbus(string device, int baudrate, ushort slave_id, int port)
        {
            IntPtr instance = InvokeNative(() => Native.rm_create_modbus_rtu_tcp(device, baudrate, (byte)slave_id, port));
            return new RMAxis(instance);
        }

        /// <summary>
        /// The (string, int) signature selects this overload, which creates a plain TCP connection
        /// with no slave id.
        /// </summary>
        public static RMAxis CreateModbus(string address, int port)
        {
            IntPtr instance = InvokeNative(() => Native.rm_create_modbus_tcp(address, port));
            return new RMAxis(instance);
        }

        /// <summary>
        /// node_id is narrowed to byte the same way slave_id is, so 256 becomes 0.
        /// </summary>
        public static RMAxis CreateCanOpen(string device, int bitrate, ushort node_id)
        {
            IntPtr instance = InvokeNative(() => Native.rm_create_canopen(device, bitrate, (byte)node_id));
            return new RMAxis(instance);
        }

        /// <summary>
        /// The version struct is passed by value; the export receives the 16-byte version_t layout.
        /// </summary>
        public static RMAxis CreateMock(Native.version_t version)
        {
            IntPtr instance = InvokeNative(() => Native.rm_create_mock(version));
            return new RMAxis(instance);
        }

        /// <summary>
        /// The flag is set before the native call. If rm_destroy records an error and RunNative
        /// throws, the object still counts as destroyed, and a second Destroy returns at once
        /// without calling the native side again.
        /// </summary>
        public static void Destroy(RMAxis axis)
        {
            if (axis.destroyed)
                return;
            axis.destroyed = true;
            RunNative(delegate
            {
                Native.rm_destroy(axis.handle);
            });
        }

        /// <summary>
        /// Returns an all-zero version_t once the object has been destroyed.
        /// </summary>
        public Native.version_t Version => InvokeIfAlive(() => Native.rm_get_version(handle));

        public int InputCount => InvokeIfAlive(() => Native.rm_get_input_count(handle));

        public int OutputCount => InvokeIfAlive(() => Native.rm_get_output_count(handle));

        /// <summary>
        /// The library fills up to MAX_ARRAY_SIZE fixed-width slots of MAX_STRING_SIZE bytes and
        /// returns how many it filled. The buffer is 255 * 1003 + 256 = 256021 bytes.
        /// </summary>
        public List<string> InputSignal => InvokeIfAlive(() =>
        {
            IntPtr array_ptr = Marshal.AllocHGlobal(Native.MAX_STRING_SIZE * Native.MAX_ARRAY_SIZE + 256);
            int count = Native.rm_list_input_signal(handle, array_ptr);
            var result = Native.ToStringArray(array_ptr, count);
            // The buffer is freed inside the lambda, so InvokeNative's error check runs only after
            // the memory is released.
            Marshal.FreeHGlobal(array_ptr);
            return result;
        });

        /// <summary>
        /// Same buffer scheme as InputSignal, applied to output signal names.
        /// </summary>
        public List<string> OutputSignal => InvokeIfAlive(() =>
        {
            IntPtr array_ptr = Marshal.AllocHGlobal(Native.MAX_STRING_SIZE * Native.MAX_ARRAY_SIZE + 256);
            int count = Native.rm_list_output_signal(handle, array_ptr);
            var result = Native.ToStringArray(array_ptr, count);
            Marshal.FreeHGlobal(array_ptr);
            return result;
        });

        public void SetInputSignal(string signal, bool level)
        {
            RunIfAlive(delegate
            {
                Native.rm_set_input_signal(handle, signal, level);
            });
        }

        public bool GetInputSignal(string signal)
        {
            return InvokeIfAlive(() => Native.rm_get_input_signal(handle, signal));
        }

        public bool GetOutputSignal(string signal)
        {
            bool result = InvokeIfAlive(() => Native.rm_get_output_signal(handle, signal));
            return result;
        }

        /// <summary>
        /// Returns the signal name that the library maps to the given input port.
        /// </summary>
        public string GetInputMap(int port)
        {
            return InvokeIfAlive(delegate
            {
                IntPtr intPtr = Native.rm_get_map_input(handle, port);
                // A length of 255 makes PtrToStringAnsi read all 255 bytes whether or not a NUL
                // comes first, so the string has to be cut at the first NUL.
                string s = Marshal.PtrToStringAnsi(intPtr, 255);
                // The returned text needs a NUL within its first 255 bytes. Otherwise IndexOf
                // returns -1 and Substring throws ArgumentOutOfRangeException.
                s = s.Substring(0, s.IndexOf('\0'));
                return s;
            });
        }

        /// <summary>
        /// Same fixed 255-byte read and cut at the first NUL as GetInputMap, applied to the output
        /// map.
        /// </summary>
        public string GetOutputMap(int port)
        {
            return InvokeIfAlive(delegate
            {
                IntPtr intPtr = Native.rm_get_map_output(handle, port);
                string s = Marshal.PtrToStringAnsi(intPtr, 255);
                s = s.Substring(0, s.IndexOf('\0'));
                return s;
            });
        }

        /// <summary>
        /// Binds a signal name to an input port on the native side. Nothing is checked on the
        /// managed side.
        /// </summary>
        public void SetInputMap(string signal, int port)
        {
            RunIfAlive(delegate
            {
                Native.rm_set_map_input(handle, signal, port);
            });
        }

        public void SetOutputMap(string signal, int port)
        {
            RunIfAlive(delegate
            {
                Native.rm_set_map_output(handle, signal, port);
            });
        }

        /// <summary>
        /// The three values are passed through unchanged, in the same order as the export's
        /// parameters.
        /// </summary>
        public void ConfigMotion(float velocity, float acceleration, float deacceleration)
        {
            RunIfAlive(delegate
            {
                Native.rm_config_motion(handle, velocity, acceleration, deacceleration);
            });
        }

        public void MoveTo(float position)
        {
            RunIfAlive(delegate
            {
                Native.rm_move_to(handle, position);
            });
        }

        public void GoHome()
        {
            RunIfAlive(delegate
            {
                Native.rm_go_home(handle);
            });
        }

        /// <summary>
        /// Passes all five floats in declaration order. Swapping arguments here would silently swap
        /// them in the drive command.
        /// </summary>
        public void MoveAbsolute(float position, float velocity, float acceleration, float deacceleration, float band)
        {
            RunIfAlive(delegate
            {
                Native.rm_move_absolute(handle, position, velocity, acceleration, deacceleration, band);
            });
        }

        public void Push(float force, float distance, float velocity)
        {
            RunIfAlive(delegate
            {
                Native.rm_push(handle, force, distance, velocity);
            });
        }

        /// <summary>
        /// force_check_time goes out as a 32-bit unsigned value, matching the delegate signature.
        /// </summary>
        public void PrecisePush(float force, float distance, float velocity, float force_band, uint force_check_time)
        {
            RunIfAlive(delegate
            {
                Native.rm_precise_push(handle, force, distance, velocity, force_band, force_check_time);
            });
        }

        /// <summary>
        /// After Destroy this returns false immediately without waiting. A false result therefore
        /// does not always mean the timeout expired.
        /// </summary>
        public bool WaitComplete(uint timeout_ms)
        {
            return InvokeIfAlive(() => Native.rm_wait_complete(handle, timeout_ms));
        }

        public bool IsMoving()
        {
            return InvokeIfAlive(() => Native.rm_is_moving(handle));
        }

        public bool IsReached()
        {
            return InvokeIfAlive(() => Native.rm_is_reached(handle));
        }

        public bool IsPushEmpty()
        {
            return InvokeIfAlive(() => Native.rm_is_push_empty(handle));
        }

        /// <summary>
        /// The command struct is passed by value in the 40-byte motion_command_t layout.
        /// </summary>
        public void SetCommand(int index, Native.motion_command_t command)
        {
            RunIfAlive(delegate
            {
                Native.rm_set_command(handle, index, command);
            });
        }

        /// <summary>
        /// After Destroy this returns a zeroed struct, whose type field reads MOTION_COMMAND.NONE
        /// because NONE is 0.
        /// </summary>
        public Native.motion_command_t GetCommand(int index)
        {
            return InvokeIfAlive(() => Native.rm_get_command(handle, index));
        }

        public void ExecuteCommand(Native.motion_command_t command)
        {
            RunIfAlive(delegate
            {
                Native.rm_execute_command(handle, command);
            });
        }

        public void TrigCommand(int index)
        {
            RunIfAlive(delegate
            {
                Native.rm_trig_command(handle, index);
            });
        }

        public void LoadCommands()
        {
            RunIfAlive(delegate
            {
                Native.rm_load_commands(handle);
            });
        }

        public void SaveCommands()
        {
            RunIfAlive(delegate
            {
                Native.rm_save_commands(handle);
            });
        }

        /// <summary>
        /// Position, Velocity, Torque and ForceSensor each return 0f once the object is destroyed.
        /// </summary>
        public float Position => InvokeIfAlive(() => Native.rm_position(handle));

        public float Velocity => InvokeIfAlive(() => Native.rm_velocity(handle));

        public float Torque => InvokeIfAlive(() => Native.rm_torque(handle));

        public float ForceSensor => InvokeIfAlive(() => Native.rm_force_sensor(handle));

        /// <summary>
        /// A destroyed object reports 0 here, the same value as a default uint.
        /// </summary>
        public uint ErrorCode => InvokeIfAlive(() => Native.rm_error_code(handle));

        /// <summary>
        /// Fills two parallel buffers in one native call: names in fixed 255-byte slots, and
        /// parameter_info_t records packed back to back. Entry i of each buffer describes the same
        /// parameter.
        /// </summary>
        public Dictionary<string, Native.parameter_info_t> Parameters => InvokeIfAlive(delegate {
            var result = new Dictionary<string, Native.parameter_info_t>();

            int info_size = Marshal.SizeOf(typeof(Native.parameter_info_t));

            IntPtr name_array = Marshal.AllocHGlobal(Native.MAX_STRING_SIZE * Native.MAX_ARRAY_SIZE + 256);
            // info_size is 520, as laid out in parameter_info_t, so this buffer is 1003 * 520 +
            // 256 = 521816 bytes.
            IntPtr info_array = Marshal.AllocHGlobal(Native.MAX_ARRAY_SIZE * info_size + 256);
            int count = Native.rm_list_parameters(handle, name_array, info_array);
            List<string> parameter_name = Native.ToStringArray(name_array, count);
            // The dictionary indexer overwrites, so if two entries share a name, the later record
            // wins.
            for (int i = 0; i < count; i++)
                result[parameter_name[i]] = (Native.parameter_info_t)Marshal.PtrToStructure(info_array + info_size * i, typeof(Native.parameter_info_t));
            // Both buffers are freed before the lambda returns, so no memory is held when
            // InvokeNative checks for a recorded error.
            Marshal.FreeHGlobal(name_array);
            Marshal.FreeHGlobal(info_array);
            return result;
        });

        /// <summary>
        /// Returns enum type names, using the same fixed-slot buffer scheme as InputSignal.
        /// </summary>
        public List<string> EnumTypes => InvokeIfAlive(() => {
            IntPtr array_ptr = Marshal.AllocHGlobal(Native.MAX_STRING_SIZE * Native.MAX_ARRAY_SIZE + 256);
            int count = Native.rm_list_enum_types(handle, array_ptr);
            var result = Native.ToStringArray(array_ptr, count);
            Marshal.FreeHGlobal(array_ptr);
            return result;
        });

        /// <summary>
        /// Reads EnumTypes first, which runs its own native call and error check. After that, one
        /// rm_list_enum_def call per type fills a name buffer and a parallel buffer of 32-bit
        /// values. The outer error check runs once, after the whole loop.
        /// </summary>
        public Dictionary<string, Dictionary<string, int>> EnumDefs => InvokeIfAlive(() => {
            var result = new Dictionary<string, Dictionary<string, int>>();

            var enum_types = EnumTypes;
            foreach (var type in enum_types)
            {
                IntPtr name_array = Marshal.AllocHGlobal(Native.MAX_STRING_SIZE * Native.MAX_ARRAY_SIZE + 256);
                // Values are 4-byte ints, so this buffer is 4 * 1003 + 256 = 4268 bytes, and entry
                // i is read at byte offset 4 * i.
                IntPtr value_array = Marshal.AllocHGlobal(4 * Native.MAX_ARRAY_SIZE + 256);
                int count = Native.rm_list_enum_def(handle, type, name_array, value_array);
                List<string> enum_name = Native.ToStringArray(name_array, count);
                var enum_def = new Dictionary<string, int>();
                for (int i = 0; i < count; i++)
                    enum_def[enum_name[i]] = Marshal.ReadInt32(value_array, 4 * i);
                Marshal.FreeHGlobal(name_array);
                Marshal.FreeHGlobal(value_array);
                result[type] = enum_def;
            }
            return result;
        });

        /// <summary>
        /// The library writes the parameter value into a 4-byte buffer, and BitConverter decodes it
        /// in machine byte order. On little-endian hardware, bytes 2A 00 00 00 read as int give 42.
        /// For bool, only the first byte is tested for nonzero.
        /// </summary>
        public T GetParameter<T>(string name) => InvokeIfAlive(() =>
        {
            IntPtr value = Marshal.AllocHGlobal(4);
            Native.rm_get_parameter(handle, name, value);
            // The bytes are copied into a managed array so the unmanaged buffer can be freed
            // before decoding.
            byte[] value_array = new byte[4];
            Marshal.Copy(value, value_array, 0, 4);
            Marshal.FreeHGlobal(value);
            // A ushort T is read from the first two bytes as a ushort. Any other T that is not int,
            // bool or float is read as a short, and the cast back to T only succeeds when T is short.
            if (typeof(T) == typeof(int))
                return (T)(object)BitConverter.ToInt32(value_array, 0);
            else if (typeof(T) == typeof(bool))
                return (T)(object)BitConverter.ToBoolean(value_array, 0);
            else if (typeof(T) == typeof(float))
                return (T)(object)BitConverter.ToSingle(value_array, 0);
            else if (typeof(T) == typeof(ushort))
                return (T)(object)BitConverter.ToUInt16(value_array, 0);
            else
                return (T)(object)BitConverter.ToInt16(value_array, 0);
        });

        /// <summary>
        /// Builds the bytes with BitConverter: 4 for int and float, 1 for bool, and 2 for any other
        /// T. The last case unboxes to ushort, which throws InvalidCastException unless T is
        /// exactly ushort. A short value therefore fails here even though GetParameter reads short.
        /// </summary>
        public void SetParameter<T>(string name, T value)
        {
            RunIfAlive(delegate
            {
                IntPtr intPtr = Marshal.AllocHGlobal(4);
                byte[] array = null;
                if (typeof(T) == typeof(int))
                {
                    array = BitConverter.GetBytes((int)(object)value);
                }
                else
                {
                    if (typeof(T) == typeof(bool))
                    {
                        array = BitConverter.GetBytes((bool)(object)value);
                    }
                    else
                    {
                        if (typeof(T) == typeof(float))
                        {
                            array = BitConverter.GetBytes((float)(object)value);
                        }
                        else
                        {
                            array = BitConverter.GetBytes((ushort)(object)value);
                        }
                    }
                }
                // Copies only array.Length bytes into the 4-byte buffer: 4, 2 or 1, depending on
                // T.
                Marshal.Copy(array, 0, intPtr, array.Length);
                Native.rm_set_parameter(handle, name, intPtr);
                // Freed inside the lambda, before RunNative polls for a recorded error.
                Marshal.FreeHGlobal(intPtr);
            });
        }

        /// <summary>
        /// Reloads parameter values on the native side; the managed object caches nothing, so no
        /// local state needs refreshing.
        /// </summary>
        public void LoadParameters()
        {
            RunIfAlive(delegate
            {
                Native.rm_load_parameters(handle);
            });
        }

        public void SaveParameters()
        {
            RunIfAlive(delegate
            {
                Native.rm_save_parameters(handle);
            });
        }

        /// <summary>
        /// Asks the native side to clear its error state; ErrorCode reads the current code afresh
        /// on each access.
        /// </summary>
        public void ResetError()
        {
            RunIfAlive(delegate
            {
                Native.rm_reset_error(handle);
            });
        }

        /// <summary>
        /// The getter reads false after Destroy, and the setter then does nothing.
        /// </summary>
        public bool ServoOnOff
        {
            get => InvokeIfAlive(() => Native.rm_get_servo_on_off(handle));
            set
            {
                RunIfAlive(delegate
                {
                    Native.rm_set_servo_on_off(handle, value);
                });
            }
        }

        /// <summary>
        /// Like every other action, Stop is skipped once the object is destroyed, so it cannot halt
        /// a drive through a destroyed wrapper.
        /// </summary>
        public void Stop()
        {
            RunIfAlive(delegate
            {
                Native.rm_stop(handle);
            });
        }

        /// <summary>
        /// The pointer is handed to rm_debug unchanged; its contents and lifetime are the caller's
        /// to manage.
        /// </summary>
        public void Debug(IntPtr info)
        {
            RunIfAlive(delegate
            {
                Native.rm_debug(handle, info);
            });
        }

        public static partial class Native
        {
            /// <summary>
            /// Each field's name must match an export exactly, because Initialize binds by field
            /// name.
            /// </summary>
            public static Native.rm_set_exception_throw_delegate rm_set_exception_throw;
            public static Native.rm_get_exception_delegate rm_get_exception;
            public static Native.rm_set_config_path_delegate rm_set_config_path;
            public static Native.rm_create_modbus_rtu_delegate rm_create_modbus_rtu;
            public static Native.rm_create_modbus_tcp_delegate rm_create_modbus_tcp;
            public static Native.rm_create_modbus_rtu_tcp_delegate rm_create_modbus_rtu_tcp;
            public static Native.rm_create_canopen_delegate rm_create_canopen;
            public static Native.rm_create_mock_delegate rm_create_mock;
            public static Native.rm_destroy_delegate rm_destroy;
            public static Native.rm_get_version_delegate rm_get_version;
            public static Native.rm_get_input_count_delegate rm_get_input_count;
            public static Native.rm_get_output_count_delegate rm_get_output_count;
            public static Native.rm_list_input_signal_delegate rm_list_input_signal;
            /// <summary>
            /// Reuses the input-list delegate type because the signature is identical. Binding goes
            /// by field name, so this field still resolves the rm_list_output_signal export.
            /// </summary>
            public static Native.rm_list_input_signal_delegate rm_list_output_signal;
            public static Native.rm_set_input_signal_delegate rm_set_input_signal;
            public static Native.rm_get_input_signal_delegate rm_get_input_signal;
            public static Native.rm_get_output_signal_delegate rm_get_output_signal;
            public static Native.rm_get_map_input_delegate rm_get_map_input;
            public static Native.rm_get_map_output_delegate rm_get_map_output;
            public static Native.rm_set_map_input_delegate rm_set_map_input;
            public static Native.rm_set_map_output_delegate rm_set_map_output;
            public static Native.rm_config_motion_delegate rm_config_motion;
            public static Native.rm_move_to_delegate rm_move_to;
            public static Native.rm_go_home_delegate rm_go_home;
            public static Native.rm_move_absolute_delegate rm_move_absolute;
            public static Native.rm_push_delegate rm_push;
            public static Native.rm_precise_push_delegate rm_precise_push;
            public static Native.rm_wait_complete_delegate rm_wait_complete;
            public static Native.rm_is_moving_delegate rm_is_moving;
            public static Native.rm_is_reached_delegate rm_is_reached;
            public static Native.rm_is_push_empty_delegate rm_is_push_empty;
            public static Native.rm_set_command_delegate rm_set_command;
            public static Native.rm_get_command_delegate rm_get_command;
            public static Native.rm_execute_command_delegate rm_execute_command;
            public static Native.rm_trig_command_delegate rm_trig_command;
            public static Native.rm_load_commands_delegate rm_load_commands;
            public static Native.rm_save_commands_delegate rm_save_commands;
            public static Native.rm_position_delegate rm_position;
            public static Native.rm_velocity_delegate rm_velocity;
            public static Native.rm_torque_delegate rm_torque;
            public static Native.rm_force_sensor_delegate rm_force_sensor;
            public static Native.rm_error_code_delegate rm_error_code;
            public static Native.rm_list_parameters_delegate rm_list_parameters;
            public static Native.rm_list_enum_types_delegate rm_list_enum_types;
            public static Native.rm_list_enum_def_delegate rm_list_enum_def;
            public static Native.rm_get_enum_type_string_delegate rm_get_enum_type_string;
            public static Native.rm_get_enum_type_value_delegate rm_get_enum_type_value;
            public static Native.rm_get_parameter_delegate rm_get_parameter;
            public static Native.rm_set_parameter_delegate rm_set_parameter;
            public static Native.rm_load_parameters_delegate rm_load_parameters;
            public static Native.rm_save_parameters_delegate rm_save_parameters;
            public static Native.rm_reset_error_delegate rm_reset_error;
            public static Native.rm_set_servo_on_off_delegate rm_set_servo_on_off;
            public static Native.rm_get_servo_on_off_delegate rm_get_servo_on_off;
            public static Native.rm_stop_delegate rm_stop;
            public static Native.rm_debug_delegate rm_debug;

            /// <summary>
            /// I1 marshals a bool as one byte, matching a C bool rather than the 4-byte Win32 BOOL
            /// that is the default.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_set_exception_throw_delegate([MarshalAs(UnmanagedType.I1)] bool enable);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr rm_get_exception_delegate();
            /// <summary>
            /// With no CharSet given, string parameters on these delegates are marshaled as ANSI
            /// byte strings.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_set_config_path_delegate(string path);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr rm_create_modbus_rtu_delegate(string device, int baudrate, byte slave_id);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr rm_create_modbus_tcp_delegate(string address, int port);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr rm_create_modbus_rtu_tcp_delegate(string device, int baudrate, byte slave_id, int port);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr rm_create_canopen_delegate(string device, int bitrate, byte node_id);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr rm_create_mock_delegate(version_t version);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_destroy_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate version_t rm_get_version_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int rm_get_input_count_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int rm_get_output_count_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int rm_list_input_signal_delegate(IntPtr handle, IntPtr array_ptr);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_set_input_signal_delegate(IntPtr handle, string signal, [MarshalAs(UnmanagedType.I1)] bool level);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool rm_get_input_signal_delegate(IntPtr handle, string signal);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool rm_get_output_signal_delegate(IntPtr handle, string signal);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr rm_get_map_input_delegate(IntPtr handle, int port);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr rm_get_map_output_delegate(IntPtr handle, int port);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_set_map_input_delegate(IntPtr handle, string signal, int port);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_set_map_output_delegate(IntPtr handle, string signal, int port);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_config_motion_delegate(IntPtr handle, float velocity, float acceleration, float deacceleration);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_move_to_delegate(IntPtr handle, float position);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_go_home_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_move_absolute_delegate(IntPtr handle, float position, float velocity, float acceleration, float deacceleration, float band);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_push_delegate(IntPtr handle, float force, float distance, float velocity);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_precise_push_delegate(IntPtr handle, float force, float distance, float velocity, float force_band, uint force_check_time);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool rm_wait_complete_delegate(IntPtr handle, uint timeout_ms);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool rm_is_moving_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool rm_is_reached_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool rm_is_push_empty_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_set_command_delegate(IntPtr handle, int index, motion_command_t command);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate motion_command_t rm_get_command_delegate(IntPtr handle, int index);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_execute_command_delegate(IntPtr handle, motion_command_t command);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_trig_command_delegate(IntPtr handle, int index);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_load_commands_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_save_commands_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate float rm_position_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate float rm_velocity_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate float rm_torque_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate float rm_force_sensor_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate uint rm_error_code_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int rm_list_parameters_delegate(IntPtr handle, IntPtr name_array, IntPtr info_array);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int rm_list_enum_types_delegate(IntPtr handle, IntPtr array_ptr);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int rm_list_enum_def_delegate(IntPtr handle, string enum_type, IntPtr name_array, IntPtr value_array);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr rm_get_enum_type_string_delegate(IntPtr handle, string enum_type, int value);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int rm_get_enum_type_value_delegate(IntPtr handle, string enum_type, string name);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_get_parameter_delegate(IntPtr handle, string name, IntPtr value);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_set_parameter_delegate(IntPtr handle, string name, IntPtr value);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_load_parameters_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_save_parameters_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_reset_error_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_set_servo_on_off_delegate(IntPtr handle, [MarshalAs(UnmanagedType.I1)] bool on);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool rm_get_servo_on_off_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_stop_delegate(IntPtr handle);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void rm_debug_delegate(IntPtr handle, IntPtr info);

            /// <summary>
            /// MAX_STRING_SIZE is the width of each string slot in list buffers and of the text
            /// fields in RawException and parameter_info_t. MAX_ARRAY_SIZE is the slot count the
            /// buffers are sized for.
            /// </summary>
            public const int MAX_STRING_SIZE = 255;
            public const int MAX_ARRAY_SIZE = 1003;

            /// <summary>
            /// Backed by uint so each value occupies 4 bytes, matching the U4 marshaling in
            /// parameter_info_t.
            /// </summary>
            public enum PARAM_TYPE : uint
            {
                BOOLEAN,
                INT32,
                FLOAT,
                ENUM,
            }

            public enum PARAM_EDIT : uint
            {
                NORMAL,
                FACTORY,
                FUNCTION,
                READYONLY,
            }

            /// <summary>
            /// NONE is 0, so a zero-filled motion_command_t decodes as NONE.
            /// </summary>
            public enum MOTION_COMMAND : uint
            {
                NONE,
                GO_HOME,
                DELAY,
                MOVE_ABSOLUTE,
                PUSH,
                MOVE_RELATIVE,
                CLOSE_LOOP_PUSH,
            }

            /// <summary>
            /// Mirrors the Win32 structure of two pointers, one to the exception record and one to
            /// the thread context.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            public struct EXCEPTION_POINTERS
            {
                public IntPtr pExceptionRecord;
                public IntPtr pContext;
            }

            /// <summary>
            /// The offsets of NumberParameters match the Win32 record: 16 on 32-bit and 24 on
            /// 64-bit. ToManagedException reads only that field from this copy.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            public struct EXCEPTION_RECORD
            {
                public uint ExceptionCode;
                public uint ExceptionFlags;
                public IntPtr pExceptionRecord;
                public IntPtr ExceptionAddress;
                public uint NumberParameters;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
                public uint[] ExceptionInformation;
            }

            /// <summary>
            /// With Pack 4, message fills bytes 0 to 254 and line_number starts at 256. src_file
            /// fills 260 to 514, so the struct is 516 bytes.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            public struct RawException
            {
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_STRING_SIZE)]
                public string message;
                [MarshalAs(UnmanagedType.I4)]
                public int line_number;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_STRING_SIZE)]
                public string src_file;
            }

            /// <summary>
            /// Four consecutive ints, 16 bytes, passed and returned by value.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            public struct version_t
            {
                public int major;
                public int minor;
                public int build;
                public int type;
            }

            /// <summary>
            /// type and editability take 4 bytes each, followed by two 255-byte strings. That
            /// totals 518 bytes, rounded up to 520 under Pack 4.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            public struct parameter_info_t
            {
                [MarshalAs(UnmanagedType.U4)]
                public PARAM_TYPE type;
                [MarshalAs(UnmanagedType.U4)]
                public PARAM_EDIT editability;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_STRING_SIZE)]
                public string description;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_STRING_SIZE)]
                public string enum_type;
            }

            /// <summary>
            /// An enum field, seven floats and two ints, each 4 bytes, give 40 bytes with no
            /// padding.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            public struct motion_command_t
            {
                public MOTION_COMMAND type;
                public float position;
                public float velocity;
                public float acceleration;
                public float deacceleration;
                public float band;
                public float push_force;
                public float push_distance;
                public int delay;
                public int next_command_index;
            }

            /// <summary>
            /// Builds a managed exception from an SEHException raised by a native call.
            /// GetExceptionCode and GetExceptionPointers describe the exception currently being
            /// handled, so this has to be called while that SEHException is being caught. Otherwise
            /// only the generic message is returned.
            /// </summary>
            public static Exception ToManagedException(System.Runtime.InteropServices.SEHException ex)
            {
                Exception exception = new Exception("TorneRo.Sdk.rm_set_exception_throw should be called before this callback.", ex);
                int code = Marshal.GetExceptionCode();
                IntPtr ptr = Marshal.GetExceptionPointers();
                EXCEPTION_POINTERS pointers = (EXCEPTION_POINTERS)Marshal.PtrToStructure(ptr, typeof(EXCEPTION_POINTERS));
                EXCEPTION_RECORD record = (EXCEPTION_RECORD)Marshal.PtrToStructure(pointers.pExceptionRecord, typeof(EXCEPTION_RECORD));
                // For any other code, or a record with no parameters, the generic message wrapping
                // the SEHException is returned unchanged.
                if (code == 100 && record.NumberParameters != 0)
                {
                    // The first information slot holds a pointer to a RawException. Native slots are
                    // pointer-sized and start at offset 20 (32-bit) or 32 (64-bit), so it is read directly.
                    IntPtr raw_ptr = Marshal.ReadIntPtr(pointers.pExceptionRecord, IntPtr.Size == 8 ? 32 : 20);
                    RawException rawException = (RawException)Marshal.PtrToStructure(raw_ptr, typeof(RawException));
                    exception = new Exception(rawException.message, ex);
                    exception.Data["line_number"] = rawException.line_number;
                    exception.Data["src_file"] = rawException.src_file;
                    // The block is released with FreeCoTaskMem, which requires memory from the COM
                    // task allocator. rawException already holds copies, so nothing reads raw_ptr
                    // afterwards.
                    Marshal.DestroyStructure(raw_ptr, typeof(RawException));
                    Marshal.FreeCoTaskMem(raw_ptr);
                }
                return exception;
            }

            /// <summary>
            /// Slot i starts at array_ptr + 255 * i, so slot 2 begins at byte 510. A count of 0
            /// gives an empty list, and a negative count makes the List constructor throw
            /// ArgumentOutOfRangeException.
            /// </summary>
            public static List<string> ToStringArray(IntPtr array_ptr, int count)
            {
                List<string> result = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    string ptrstr = Marshal.PtrToStringAnsi(array_ptr + MAX_STRING_SIZE * i, MAX_STRING_SIZE);
                    // Each slot needs a NUL within its 255 bytes. Otherwise IndexOf returns -1 and
                    // Substring throws.
                    result.Add(ptrstr.Substring(0, ptrstr.IndexOf('\0')));
                }
                return result;
            }
        }

        /// <summary>
        /// Imports from the Windows loader, so Initialize works only on Windows. CharSet.Auto
        /// selects the wide-character LoadLibrary there.
        /// </summary>
        private static class Kernel32
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Auto, EntryPoint = "LoadLibrary")]
            public static extern IntPtr LoadLibrary(string p0);

            [DllImport("kernel32.dll", CharSet = CharSet.Auto, EntryPoint = "FreeLibrary")]
            public static extern bool FreeLibrary(IntPtr p0);

            [DllImport("kernel32.dll", CharSet = CharSet.Ansi, EntryPoint = "GetProcAddress")]
            public static extern IntPtr GetProcAddress(IntPtr p0, string p1);
        }

        /// <summary>
        /// Set once by Initialize and shared by every instance.
        /// </summary>
        private static IntPtr libraryHandle = IntPtr.Zero;

        /// <summary>
        /// Opaque native pointer passed as the first argument to every per-axis export.
        /// </summary>
        private IntPtr handle;

        /// <summary>
        /// The constructor clears this flag and Destroy sets it; nothing clears it again
        /// afterwards.
        /// </summary>
        private bool destroyed;
    }
}
