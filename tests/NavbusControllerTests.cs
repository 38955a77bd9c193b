/*
 * Tests a NavbusController joined to a Form and a CipController, checking its effects on the CIP
 * side: whether the bus is switched on, which listeners are registered, and which messages reached
 * NavbusDataOut. Messages enter through the registered listener's NavbusDataIn and NavbusInfoData,
 * as the CIP controller would deliver them. A CipController subclass makes NavbusOnOff throw on
 * demand, so failures in Start and Stop can be tested.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Torrimex.Cip;
using Torrimex.RemotingCommon;
using Xunit;

namespace Torrimex.Navbus.Tests
{
    /// <summary>
    /// Each test joins a NavbusController to a Form and a CipController as the host does, over the
    /// navbus.dll stand-in; the bus is one per process, so the tests run one at a time.
    /// </summary>
    public class NavbusControllerTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so every test gets its own Form
        /// and CipController.
        /// </summary>
        private readonly Form mForm = new Form();
        private readonly CipController mCip = new CipController();

        private NavbusController StartedController()
        {
            NavbusController navbus = new NavbusController(mForm, mCip);
            navbus.Start();
            return navbus;
        }

        /// <summary>
        /// A stopped relay shows three signs: IsRunning is false, the bus is off on the CIP side,
        /// and no listener is left registered.
        /// </summary>
        private void AssertStopped(NavbusController navbus)
        {
            Assert.False(navbus.IsRunning);
            Assert.False(mCip.NavbusIsOn);
            Assert.Empty(mCip.NavbusListeners);
        }

        [Fact]
        public void StartAndStopAreIdempotentAndRepeatable()
        {
            using (NavbusController navbus = new NavbusController(mForm, mCip))
            {
                // The second round shows that a stopped controller can start again.
                for (int round = 0; round < 2; ++round)
                {
                    navbus.Start();
                    // A repeated Start must not register the controller twice; the Equal below
                    // checks for exactly one listener, the controller itself.
                    navbus.Start();
                    Assert.True(navbus.IsRunning);
                    Assert.True(mCip.NavbusIsOn);
                    Assert.Equal(new INavbusMessageListener[] { navbus }, mCip.NavbusListeners);

                    navbus.Stop();
                    navbus.Stop();
                    AssertStopped(navbus);
                }
            }
        }

        /// <summary>
        /// Throws from NavbusOnOff while Fails is set, so a Start or Stop fails at the point where
        /// it switches the bus.
        /// </summary>
        private class FailingCipController : CipController
        {
            public bool Fails;

            public override void NavbusOnOff(bool on)
            {
                if (Fails)
                    throw new InvalidOperationException("The CIP board does not answer");
                base.NavbusOnOff(on);
            }
        }

        [Fact]
        public void AControllerThatFailsInStartOrStopLeavesTheRelayStoppedAndRestartable()
        {
            FailingCipController cip = new FailingCipController { Fails = true };
            using (NavbusController navbus = new NavbusController(mForm, cip))
            {
                // The failure reaches the caller as a SerializableException, and no listener is
                // left registered.
                Assert.Throws<SerializableException>(() => navbus.Start());
                Assert.False(navbus.IsRunning);
                Assert.Empty(cip.NavbusListeners);

                cip.Fails = false;
                navbus.Start();
                cip.Fails = true;
                // Even a failed Stop leaves IsRunning false, which lets the Start below succeed.
                Assert.Throws<SerializableException>(() => navbus.Stop());
                Assert.False(navbus.IsRunning);

                cip.Fails = false;
                navbus.Start();
                Assert.True(navbus.IsRunning);
            }
        }

        [Fact]
        public void MessagesGoToTheBusAndComeBackWithTheNextTimeStampHighByteFirst()
        {
            using (StartedController())
            {
                // Each read advances the counter, so the loop stops once 0x1233 has been handed
                // out; the next read gives 0x1234.
                while (mCip.NextTimeStamp != 0x1233)
                {
                }

                byte[] data = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
                mCip.NavbusListeners[0].NavbusDataIn(data);
                mCip.NavbusListeners[0].NavbusInfoData(data);

                // Bytes 6 and 7 are overwritten with the timestamp, high byte first: 0x1234 gives
                // 0x12, 0x34, and the info message, sent second, gets 0x1235. All other bytes pass
                // through unchanged.
                Assert.Equal(new[] { new byte[] { 0, 1, 2, 3, 4, 5, 0x12, 0x34, 8, 9 }, new byte[] { 0, 1, 2, 3, 4, 5, 0x12, 0x35, 8, 9 } },
                    mCip.NavbusDataReceived);
            }
        }

        [Fact]
        public void AMessageShorterThanEightBytesIsDropped()
        {
            using (StartedController())
            {
                // Two bytes cannot hold the timestamp at bytes 6 and 7, so nothing may reach the
                // CIP controller.
                mCip.NavbusListeners[0].NavbusDataIn(new byte[] { 1, 2 });

                Assert.Empty(mCip.NavbusDataReceived);
            }
        }

        [Fact]
        public void StartWithoutTheLibraryReturnsQuietlyAndALaterStartTriesAgain()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Navbus.ModuleFileName);

            // Mono binds the native methods once, when it first compiles Start, so the library is
            // loaded before it goes away.
            using (NavbusController navbus = StartedController())
            {
                navbus.Stop();
                // The file is moved only after Stop; the finally block puts it back even if an
                // assertion fails, so later tests still find it.
                File.Move(path, path + ".away");
                try
                {
                    navbus.Start();
                    AssertStopped(navbus);
                }
                finally
                {
                    File.Move(path + ".away", path);
                }

                navbus.Start();
                Assert.True(navbus.IsRunning);
            }
        }

        [Fact]
        public void StartThrowsAnExceptionThatCrossesRemotingWhenTheBusDoesNotStart()
        {
            // The first controller holds the bus, so the second one's Start must fail.
            using (StartedController())
            using (NavbusController second = new NavbusController(mForm, new CipController()))
            {
                Exception e = Assert.Throws<SerializableException>(() => second.Start());
                Assert.False(second.IsRunning);

                // A BinaryFormatter round trip shows that the exception serializes and keeps its
                // message.
                BinaryFormatter formatter = new BinaryFormatter();
                using (MemoryStream stream = new MemoryStream())
                {
                    formatter.Serialize(stream, e);
                    stream.Position = 0;
                    Assert.Equal("Cannot start NavbusController", ((Exception)formatter.Deserialize(stream)).Message);
                }
            }
        }

        [Fact]
        public void DisposeStopsARunningRelayOnlyOnce()
        {
            NavbusController navbus = StartedController();
            // Disposing stops the running relay.
            navbus.Dispose();
            AssertStopped(navbus);

            navbus.Start();
            // The second Dispose leaves the restarted relay running, so the Stop below is needed
            // to release the bus.
            navbus.Dispose();
            Assert.True(navbus.IsRunning);
            navbus.Stop();
        }
    }
}
