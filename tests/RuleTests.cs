/*
 * The rules that the port and scale jobs rest on, called directly.
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace TelleMex.Manager.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// "08080" passes: it has five digits and parses to 8080. "99999999999" fails on length
        /// before int.Parse, so parsing never overflows. null and "" stop at IsNullOrEmpty.
        /// </summary>
        [Theory]
        [InlineData("1", true)]
        [InlineData("65535", true)]
        [InlineData("08080", true)]
        [InlineData(null, false)]
        [InlineData("", false)]
        [InlineData("0", false)]
        [InlineData("65536", false)]
        [InlineData("+80", false)]
        [InlineData(" 80", false)]
        [InlineData("80.0", false)]
        [InlineData("99999999999", false)]
        public void IsPortTakesOnlyDigitsInRange(string text, bool port)
        {
            Assert.Equal(port, Actions.IsPort(text));
        }

        [Fact]
        public void SuggestSkipsReservedBlockedAndTakenPorts()
        {
            Assert.True(Ports.IsBrowserBlocked(6000) && Ports.IsBrowserBlocked(6667) && Ports.IsBrowserBlocked(10080));
            Assert.False(Ports.IsBrowserBlocked(3000) || Ports.IsBrowserBlocked(8080));
            // Suggest(5999) skips the browser-blocked 6000 and gives 6001. Suggest(3000) skips the
            // reserved 3001 and the held 3002, giving 3003.
            Assert.Equal(6001, Ports.Suggest(5999));
            var held = new TcpListener(IPAddress.Loopback, 3002);
            held.Start();
            Assert.False(Ports.IsFree(3002));
            Assert.Equal(3003, Ports.Suggest(3000));
            held.Stop();
        }

        [Fact]
        public void FitCentresOrZoomsOrKeepsPlace()
        {
            using (var form = new Form { FormBorderStyle = FormBorderStyle.FixedSingle, StartPosition = FormStartPosition.Manual })
            {
                Rectangle room = Screen.PrimaryScreen.WorkingArea;
                // At scale 1, 860x540 fits, so zoom is 1 and the window is centred. At scale 2 it
                // needs 1720 wide, so zoom shrinks it into the room.
                Assert.Equal(1, WindowSize.Fit(form, 860, 540, null, 1));
                Assert.Equal(new Size(860, 540), form.ClientSize);
                Assert.Equal(room.Left + (room.Width - form.Width) / 2, form.Left);
                double zoom = WindowSize.Fit(form, 860, 540, null, 2);
                Assert.InRange(zoom, 0.1, 0.99);
                Assert.True(form.Width <= room.Width && form.Height <= room.Height);
                // keepPlace pulls a window at room.Right - 10 back to room.Right - form.Width, and
                // the expected top stays at 5.
                form.Location = new Point(room.Right - 10, 5);
                WindowSize.Fit(form, 400, 300, null, 1, 300, true);
                Assert.Equal(new Point(room.Right - form.Width, 5), form.Location);
            }
        }

        /// <summary>
        /// SetupHeight is expected to give 540 for null or NaN, round 612.3 up to 613, and cap 9000
        /// at 4000.
        /// </summary>
        [Theory]
        [InlineData(null, 540)]
        [InlineData(double.NaN, 540)]
        [InlineData(612.3, 613)]
        [InlineData(9000.0, 4000)]
        public void SetupHeightKeeps540To4000(double? page, int height)
        {
            Assert.Equal(height, SetupWindow.SetupHeight(page));
        }
    }
}
