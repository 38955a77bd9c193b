/*
 * Bridges the native navbus module and a CIP controller in both directions. Start registers
 * HandleDataFromVnib as the native callback, adds this object as a CIP navbus listener, then
 * switches the navbus on; Stop undoes these steps. Both hold _StartupLock and check _IsRunning.
 * Native bytes are copied, stamped with the CIP timestamp and sent through NavbusDataOut, while
 * bytes from the CIP side go to the native DataIn.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Torrimex.Cip;
using Torrimex.Cip.RemotingInterfaces;
using Torrimex.LoggingUtils;
using Torrimex.InteropCommon;
using Torrimex.RemotingCommon;
using System.Windows.Forms;

namespace Torrimex.Navbus
{
    public class NavbusController : LiveForeverMarshalByRefObject, Torrimex.Cip.RemotingInterfaces.IController, IDisposable, INavbusMessageListener
    {
        #region Resource tracing etc

        private const string ModuleName = "NavbusController";

        internal static Torrimex.LoggingUtils.TraceFilter TraceFilter = new Torrimex.LoggingUtils.TraceFilter("NavbusController", "");

        #endregion


        #region Startup and shutdown

        private Object                       _StartupLock = new Object();
        private bool                         _IsRunning = false;

        private ICipController mCip;


        /// <summary>
        /// Only the CIP controller is kept, and every later method dereferences mCip.
        /// </summary>
        public NavbusController(Form marshallingForm, CipController cipController)
        {
            TraceFilter.WriteLine(TraceLevel.Info, "Instantiating NavbusController");
            mCip = cipController;
        }


        public void Start()
        {
            try
            {
                lock (_StartupLock)
                {
                    if (_IsRunning) // Already started
                        return;

                    TraceFilter.WriteLine(TraceLevel.Info, "Starting NavbusController");

                    bool nativeStarted = false;
                    try
                    {
                        // A missing module is not treated as an error. Start returns without
                        // throwing and _IsRunning stays false, so IsRunning reports false and a
                        // later Stop does nothing.
                        if (ModuleChecker.Exists(Torrimex.Navbus.Navbus.ModuleFileName) == false)
                        {
                            TraceFilter.WriteLine(TraceLevel.Info, "{0} was not found", Torrimex.Navbus.Navbus.ModuleFileName);
                            return;
                        }

                        if (Torrimex.Navbus.Navbus.Start() == false)
                            throw new Exception("Cannot start NavbusController");
                        // Records that the native Start succeeded, so the catch below knows
                        // whether native state must be torn down.
                        nativeStarted = true;

                        // The delegate is stored in a field, which keeps it reachable from this
                        // object while native code holds the function pointer made from it.
                        mVnibCallback = new Navbus.DataCallbackProc(HandleDataFromVnib);
                        Torrimex.Navbus.Navbus.RegisterDataCallback(mVnibCallback);

                        mCip.AddNavbusListener(this);

                        // Kick off the VNIB
                        mCip.NavbusOnOff(true);
                    }
                    catch (Exception)
                    {
                        TraceFilter.WriteLine(TraceLevel.Info, "Failed to start NavbusController");

                        // Undo what the failed steps left behind, as Stop would; Stop itself
                        // does nothing while _IsRunning is false.
                        if (nativeStarted)
                        {
                            try
                            {
                                mCip.RemoveNavbusListener(this);
                            }
                            finally
                            {
                                Torrimex.Navbus.Navbus.RegisterDataCallback(null);
                                mVnibCallback = null;
                                Torrimex.Navbus.Navbus.Stop();
                            }
                        }
                        // Rethrows the original exception after cleanup; _IsRunning was never set,
                        // so a later Start begins again from scratch.
                        throw;
                    }

                    TraceFilter.WriteLine(TraceLevel.Info, "Started NavbusController");

                    _IsRunning = true;
                }
            }
            catch (Exception e)
            {
                throw SerializableException.ConvertException(e);
            }

        }


        public void Stop()
        {
            try
            {
                lock (_StartupLock)
                {
                    if (_IsRunning == false)  // Already stopped
                        return;

                    TraceFilter.WriteLine(TraceLevel.Info, "Stopping NavbusController");

                    try
                    {
                        // Switches the navbus off before removing the listener. If either call
                        // throws, the finally block still tears down the native side and clears
                        // _IsRunning, and the exception then reaches the outer catch.
                        mCip.NavbusOnOff(false);
                        mCip.RemoveNavbusListener(this);
                    }
                    finally
                    {
                        Torrimex.Navbus.Navbus.RegisterDataCallback(null);
                        mVnibCallback = null;
                        Torrimex.Navbus.Navbus.Stop();
                        _IsRunning = false;
                    }

                    TraceFilter.WriteLine(TraceLevel.Info, "Stopped NavbusController");
                }
            }
            catch (Exception e)
            {
                throw SerializableException.ConvertException(e);
            }

        }

        public bool IsRunning
        {
            get
            {
                lock (_StartupLock)
                {
                    return _IsRunning;
                }
            }
        }

        #endregion


        #region Destruction

        private bool disposed = false;

        ~NavbusController()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool explicitDisposing)
        {
            if (!disposed)
            {
                // The flag is set before Stop runs, so any later call to Dispose does nothing.
                disposed = true;

                // Do explicit disposal
                try
                {
                    Stop();
                }
                catch (Exception ex)
                {
                    // Failures from Stop are logged rather than rethrown, so neither Dispose nor
                    // the finalizer throws from here.
                    ExceptionLogger.HandleException(TraceFilter, ModuleName, MethodBase.GetCurrentMethod(), ex);
                }
            }
        }

        #endregion


        #region Data Exchange with VNIB

        [MarshalAs(UnmanagedType.FunctionPtr)]
        private Navbus.DataCallbackProc mVnibCallback;
        private void HandleDataFromVnib(IntPtr data, int length)
        {
            // Copies length bytes from the native buffer into a managed array one byte at a time;
            // a length of zero yields an empty array.
            byte[] managedData = new byte[length];

            for(int i = 0; i < length; ++i)
                managedData[i] = Marshal.ReadByte(data, i);

            HandleManagedDataFromVnib(managedData);
        }

        public void HandleManagedDataFromVnib (byte[] managedData)
        {
            if (TraceFilter.TraceSwitch.TraceInfo)
            {
                string hexDump = string.Format("Navbus -> CIP (NavbusDataOut)\r\n\r\nLength: {0} Data:\r\n{1}",
                    managedData.Length, HexDumper.GetHex(managedData));

                TraceFilter.WriteLine(hexDump);
            }

            try
            {
                // Bytes 6 and 7 are overwritten with the next CIP timestamp, high byte first:
                // 0x1234 puts 0x12 at index 6 and 0x34 at index 7. A message shorter than eight
                // bytes throws here, and the catch logs it as a warning.
                ushort timeStamp = mCip.NextTimeStamp;
                managedData[6] = (byte)((timeStamp & 0xFF00) >> 8);
                managedData[7] = (byte) (timeStamp & 0x00FF);

                mCip.NavbusDataOut(managedData);
            }
            catch(Exception e)
            {
                // Errors from stamping or sending are logged and not rethrown, so nothing
                // propagates back into the native callback.
                string message = string.Format("An exception was thrown in CipController.NavbusDataOut: {0}\r\n{1}",
                                e.Message, e.StackTrace);

                TraceFilter.WriteLine(TraceLevel.Warning, message);
            }
        }

        /// <summary>
        /// Receives bytes from the CIP side and forwards them unchanged to the native DataIn, with
        /// the array length as the count.
        /// </summary>
        public void NavbusDataIn(byte[] data)
        {
            if (TraceFilter.TraceSwitch.TraceInfo)
            {
                string hexDump = string.Format("CIP -> Navbus (NavbusDataIn)\r\n\r\nLength: {0} Data:\r\n{1}",
                    data.Length, HexDumper.GetHex(data));

                TraceFilter.WriteLine(hexDump);
            }

            Torrimex.Navbus.Navbus.DataIn(data, data.Length);
        }

        /// <summary>
        /// Handled like NavbusDataIn: only the trace label differs, and the bytes reach the same
        /// native DataIn.
        /// </summary>
        public void NavbusInfoData(byte[] data)
        {
            if (TraceFilter.TraceSwitch.TraceInfo)
            {
                string hexDump = string.Format("CIP -> Navbus (NavbusInfoData)\r\n\r\nLength: {0} Data:\r\n{1}",
                    data.Length, HexDumper.GetHex(data));
                TraceFilter.WriteLine(hexDump);
            }

            Torrimex.Navbus.Navbus.DataIn(data, data.Length);
        }

        #endregion
    }
}
