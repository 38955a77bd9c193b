// Replaces Torrimex.Cip, the maker's CIP library, which is not here. CipController stands in for
// the host program's CIP controller: it keeps what it is given where the host would pass it on to
// the CIP board, for the example and the tests to read.
using System.Collections.Generic;

namespace Torrimex.Cip.RemotingInterfaces
{
    public interface IController
    {
        void Start();
        void Stop();
        bool IsRunning { get; }
    }
}

namespace Torrimex.Cip
{
    /// <summary>
    /// Receives the CIP controller's messages for the navbus.
    /// </summary>
    public interface INavbusMessageListener
    {
        void NavbusDataIn(byte[] data);
        void NavbusInfoData(byte[] data);
    }

    public interface ICipController
    {
        void AddNavbusListener(INavbusMessageListener listener);
        void RemoveNavbusListener(INavbusMessageListener listener);
        void NavbusOnOff(bool on);
        ushort NextTimeStamp { get; }
        void NavbusDataOut(byte[] data);
    }

    public class CipController : ICipController
    {
        private ushort mTimeStamp;

        public List<INavbusMessageListener> NavbusListeners { get; } = new List<INavbusMessageListener>();

        public bool NavbusIsOn { get; private set; }

        /// <summary>
        /// The messages from the navbus, in the order received.
        /// </summary>
        public List<byte[]> NavbusDataReceived { get; } = new List<byte[]>();

        public void AddNavbusListener(INavbusMessageListener listener)
        {
            NavbusListeners.Add(listener);
        }

        public void RemoveNavbusListener(INavbusMessageListener listener)
        {
            NavbusListeners.Remove(listener);
        }

        public virtual void NavbusOnOff(bool on)
        {
            NavbusIsOn = on;
        }

        /// <summary>
        /// A 16-bit timestamp that goes up by one at each read.
        /// </summary>
        public ushort NextTimeStamp => mTimeStamp++;

        public void NavbusDataOut(byte[] data)
        {
            NavbusDataReceived.Add(data);
        }
    }
}
