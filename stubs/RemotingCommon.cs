// Replaces Torrimex.RemotingCommon, a library of the maker's that is not here.
using System;
using System.Runtime.Serialization;

namespace Torrimex.RemotingCommon
{
    /// <summary>
    /// A remoting object whose lifetime lease never ends.
    /// </summary>
    public class LiveForeverMarshalByRefObject : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// Carries an exception's type, message and stack trace across the remoting boundary, where
    /// the original exception type may not be serializable or known to the caller.
    /// </summary>
    [Serializable]
    public class SerializableException : Exception
    {
        private readonly string mOriginalStackTrace;

        private SerializableException(Exception e) : base(e.Message)
        {
            OriginalTypeName = e.GetType().FullName;
            mOriginalStackTrace = e.StackTrace;
        }

        protected SerializableException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            OriginalTypeName = info.GetString("OriginalTypeName");
            mOriginalStackTrace = info.GetString("OriginalStackTrace");
        }

        public string OriginalTypeName { get; }

        public override string StackTrace => mOriginalStackTrace;

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("OriginalTypeName", OriginalTypeName);
            info.AddValue("OriginalStackTrace", mOriginalStackTrace);
        }

        public static Exception ConvertException(Exception e)
        {
            return new SerializableException(e);
        }
    }
}
