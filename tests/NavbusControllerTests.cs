using System.Windows.Forms;
using Torrimex.Cip;
using Xunit;

namespace Torrimex.Navbus.Tests
{
    /// <summary>
    /// Each test joins a NavbusController to a Form and a CipController as the host does, over the
    /// navbus.dll stand-in; the bus is one per process, so the tests run one at a time.
    /// </summary>
    public class NavbusControllerTests
    {
        private readonly Form mForm = new Form();
        private readonly CipController mCip = new CipController();

        [Fact]
        public void StartAndStopAreIdempotentAndRepeatable()
        {
            using (NavbusController navbus = new NavbusController(mForm, mCip))
            {
                for (int round = 0; round < 2; ++round)
                {
                    navbus.Start();
                    navbus.Start();
                    Assert.True(navbus.IsRunning);
                    Assert.True(mCip.NavbusIsOn);
                    Assert.Equal(new INavbusMessageListener[] { navbus }, mCip.NavbusListeners);

                    navbus.Stop();
                    navbus.Stop();
                    Assert.False(navbus.IsRunning);
                    Assert.False(mCip.NavbusIsOn);
                    Assert.Empty(mCip.NavbusListeners);
                }
            }
        }
    }
}
