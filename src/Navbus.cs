/*
 * Declares the entry points of navbus.dll. They start and stop the native module, pass bytes into
 * it, and register a callback through which it hands bytes back.
 */
using System;
using System.Runtime.InteropServices;

namespace Torrimex.Navbus
{
    public class Navbus
    {
        public const string ModuleFileName = "navbus.dll";

        /* Callback typedef */
        public delegate void DataCallbackProc(IntPtr /* void * */ data, int /* int */ length);

        [DllImport(ModuleFileName)]
        public static extern bool /* success */ Start();


        [DllImport(ModuleFileName)]
        public static extern void /* void */ Stop();


        /// <summary>
        /// SizeParamIndex=1 tells the marshaller that the length argument holds the array's element
        /// count.
        /// </summary>
        [DllImport(ModuleFileName)]
        public static extern void DataIn( [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=1)] byte[] data, int /* UInt16 */ length);


        [DllImport(ModuleFileName)]
        public static extern void RegisterDataCallback(
            [MarshalAs(UnmanagedType.FunctionPtr)] DataCallbackProc /* DataCallbackProc */ dataCallback);


    }
}
