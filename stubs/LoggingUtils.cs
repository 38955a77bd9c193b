// Replaces Torrimex.LoggingUtils, a library of the maker's that is not here.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace Torrimex.LoggingUtils
{
    /// <summary>
    /// Writes trace lines through System.Diagnostics.Trace when its switch admits their level; an
    /// app config's switches set that level by the switch's name.
    /// </summary>
    public class TraceFilter
    {
        public TraceFilter(string name, string description)
        {
            TraceSwitch = new TraceSwitch(name, description);
        }

        public TraceSwitch TraceSwitch { get; }

        public void WriteLine(TraceLevel level, string format, params object[] args)
        {
            if (TraceSwitch.Level >= level)
                WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }

        /// <summary>
        /// Writes the message as it is; callers test the switch first.
        /// </summary>
        public void WriteLine(string message)
        {
            Trace.WriteLine(message, TraceSwitch.DisplayName);
        }
    }

    public static class HexDumper
    {
        /// <summary>
        /// The bytes as two-digit hex, 16 to a line.
        /// </summary>
        public static string GetHex(byte[] data)
        {
            StringBuilder hex = new StringBuilder();

            for (int i = 0; i < data.Length; ++i)
                hex.Append(data[i].ToString("X2")).Append(i % 16 == 15 || i == data.Length - 1 ? Environment.NewLine : " ");

            return hex.ToString();
        }
    }

    public static class ExceptionLogger
    {
        public static void HandleException(TraceFilter traceFilter, string moduleName, MethodBase method, Exception e)
        {
            traceFilter.WriteLine(TraceLevel.Error, "{0}.{1}: {2}", moduleName, method.Name, e);
        }
    }
}
