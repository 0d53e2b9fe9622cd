/*
 * Exercises GalilMotionController against the Galil class: argument checks, connecting and
 * logging, disconnecting, sending commands, monitoring and disposing. The test class is itself the
 * IExceptionHandler, so every exception a controller catches lands in handled, where tests count
 * them. NextRecord turns the next NewRecordReceived event into an awaitable task, and tests
 * subscribe it before starting monitoring so the first record can't be missed. Record values are
 * checked against what earlier sends stored, and operands never sent read as 0.
 */
using LORVARA.LordaRia.Motion.GalilMotors;
using LORVARA.LordaRia.Shared;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;

namespace LORVARA.LordaRia.Motion.GalilMotors.Tests
{
    // All tests stay in this one class, so they run one after another: SharedEvents is static.
    public class GalilMotionControllerTests : IExceptionHandler
    {
        /// <summary>
        /// A loopback address parses as an IP address, which Galil's connection() requires before
        /// it connects.
        /// </summary>
        const string Address = "127.0.0.1";
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// xUnit builds a new instance for each test, so this list starts empty in every test and
        /// Assert.Single counts exceptions exactly.
        /// </summary>
        readonly List<Exception> handled = new List<Exception>();

        void IExceptionHandler.Handle(Exception exception) => handled.Add(exception);

        static Task<NewGalilRecordEventArgs> NextRecord(GalilMotionController controller)
        {
            // Continuations run asynchronously, so the awaiting test doesn't resume on the thread
            // that raised the event.
            var next = new TaskCompletionSource<NewGalilRecordEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<NewGalilRecordEventArgs> handler = null;
            // The handler removes itself, so a call captures only the first record, and
            // TrySetResult keeps a racing second raise from throwing.
            handler = (s, e) => { controller.NewRecordReceived -= handler; next.TrySetResult(e); };
            controller.NewRecordReceived += handler;
            // The 10-second limit makes a missing record fail with a TimeoutException instead of
            // hanging the test.
            return next.Task.WaitAsync(Timeout);
        }

        [Fact]
        public void Create_RejectsInvalidArguments_AndAppendsUdpOptions()
        {
            // A blank address and axis or input counts of 0 or 9 are rejected, each naming its
            // parameter.
            Assert.Equal("IP", Assert.Throws<ArgumentException>(() => new GalilMotionController(this, " ")).ParamName);
            Assert.Equal("totalNumberOfAxes", Assert.Throws<ArgumentException>(() => new GalilMotionController(this, Address, 0)).ParamName);
            Assert.Equal("totalNumberOfAxes", Assert.Throws<ArgumentException>(() => new GalilMotionController(this, Address, 9)).ParamName);
            Assert.Equal("totalDigitalInputs", Assert.Throws<ArgumentException>(() => new GalilMotionController(this, Address, 4, 0)).ParamName);
            Assert.Equal("totalDigitalInputs", Assert.Throws<ArgumentException>(() => new GalilMotionController(this, Address, 4, 9)).ParamName);

            using var controller = new GalilMotionController(this, Address, udpConnection: true);
            // connection() parses only the text before the first space, so Connect still succeeds
            // with the appended UDP options.
            Assert.Equal(Address + " -udp -s", controller.IP);
            Assert.True(controller.UdpConnection);
            Assert.Equal(new Galil.Galil().libraryVersion(), controller.LibraryVersion);
            Assert.True(controller.Connect());
        }

        [Fact]
        public async Task Connect_LogsSuccess_AndFailureReachesHandler()
        {
            var messages = new List<string>();
            EventHandler<BaseBackgroundOpPerformedEventArgs> log = (s, e) => messages.Add(e.Message);
            SharedEvents.BackgroundOpPerformed += log;
            try
            {
                using var controller = new GalilMotionController(this, Address);
                Assert.True(await controller.ConnectAsync());
                Assert.True(controller.Connected);
                Assert.Contains("Connection successful to Galil motion controller (127.0.0.1)", messages);
                Assert.True(controller.Connect());
                Assert.Empty(handled);

                // The last character is the letter l, so IP parsing fails and connection() throws
                // a COMException, which must reach the handler once and be logged as a failure.
                using var mistyped = new GalilMotionController(this, "127.0.0.l");
                Assert.False(mistyped.Connect());
                Assert.False(mistyped.Connected);
                Assert.IsType<COMException>(Assert.Single(handled));
                Assert.Contains("Failed to connect to Galil motion controller (127.0.0.l)", messages);
            }
            finally
            {
                // SharedEvents is static, so without this removal later tests would keep adding to
                // this list.
                SharedEvents.BackgroundOpPerformed -= log;
            }
        }

        [Fact]
        public async Task Disconnect_StopsSending()
        {
            using var controller = new GalilMotionController(this, Address);
            Assert.True(controller.Connect());
            Assert.True(await controller.DisconnectAsync());
            Assert.False(controller.Connected);
            // Once disconnected, both send methods report false, both after DisconnectAsync and
            // after the synchronous Disconnect.
            Assert.False(controller.Send("BG", GalilMotorAxes.A));
            Assert.True(controller.Connect());
            Assert.True(controller.Disconnect());
            Assert.False(controller.SendWithValue("SP", GalilMotorAxes.A, 5000));
        }

        [Fact]
        public async Task Send_ReachesTheControllerWithTheAxisLetter()
        {
            using var controller = new GalilMotionController(this, Address, 2);
            Assert.False(controller.Send("BG", GalilMotorAxes.B));
            Assert.False(controller.SendWithValue("AC", GalilMotorAxes.A, 256000));
            Assert.True(controller.Connect());

            // '#' doesn't match Galil's NAME or NAME=number form, so commandValue throws, the send
            // reports false and the exception is handled.
            Assert.False(controller.Send("#", GalilMotorAxes.A));
            Assert.IsType<COMException>(Assert.Single(handled));

            Assert.True(controller.Send("BG", GalilMotorAxes.B));
            Assert.True(controller.SendWithValue("AC", GalilMotorAxes.A, 256000));
            var record = NextRecord(controller);
            await controller.StartMonitoringAsync();
            var motors = (await record).MotorData;
            Assert.False(motors[0].IsMoving);
            Assert.True(motors[1].IsMoving);
            Assert.Equal(256000, motors[0].CurrentAcceleration);
        }

        [Fact]
        public async Task Monitoring_BringsRecords_UntilStopped()
        {
            var before = DateTime.Now;
            using var controller = new GalilMotionController(this, Address, 2, 3);
            await controller.StartMonitoringAsync();
            // Starting before connecting leaves Monitoring false.
            Assert.False(controller.Monitoring);
            Assert.True(controller.Connect());
            // Negative values show how fields are reported: the test expects position to keep its
            // sign, while speed, acceleration and deceleration come back as 500, 400 and 300.
            controller.SendWithValue("RP", GalilMotorAxes.A, -1000);
            controller.SendWithValue("TV", GalilMotorAxes.A, -500);
            controller.SendWithValue("AC", GalilMotorAxes.A, -400);
            controller.SendWithValue("DC", GalilMotorAxes.A, -300);
            // Each of these stores 1 for B, while A's stay unsent and read 0. The assertions
            // expect 0 to mean a limit switch hit and the motor enabled, and 1 the opposite, with
            // home hit only on B.
            controller.Send("MO", GalilMotorAxes.B);
            controller.Send("HM", GalilMotorAxes.B);
            controller.Send("LR", GalilMotorAxes.B);
            controller.Send("LF", GalilMotorAxes.B);
            await Task.Delay(1000);

            var first = NextRecord(controller);
            await controller.StartMonitoringAsync();
            Assert.True(controller.Monitoring);
            var record = await first;
            Assert.True(controller.CycleTime < 1000, $"first CycleTime {controller.CycleTime}");
            Assert.Equal(new[] { GalilMotorAxes.A, GalilMotorAxes.B }, record.MotorData.ConvertAll(m => m.Axis));
            // No inputs were set, so all three read false.
            Assert.Equal(new bool[3], record.DigitalInputs);
            var a = record.MotorData[0];
            var b = record.MotorData[1];
            Assert.Equal((-1000, 500, 400, 300), (a.CurrentPosition, a.CurrentSpeed, a.CurrentAcceleration, a.CurrentDeceleration));
            Assert.Equal((true, false, true, true), (a.BackwardSwitchHit, a.HomeSwitchHit, a.ForwardSwitchHit, a.Enabled));
            Assert.Equal((false, true, false, false), (b.BackwardSwitchHit, b.HomeSwitchHit, b.ForwardSwitchHit, b.Enabled));
            Assert.InRange(a.TimeStamp, before, DateTime.Now);

            await Task.Delay(1000);
            await NextRecord(controller);
            Assert.True(controller.CycleTime < 1000, $"later CycleTime {controller.CycleTime}");

            await controller.StopMonitoringAsync();
            Assert.False(controller.Monitoring);
            // The pause lets a record already in flight pass; after it, none may arrive within 500
            // ms, so the outer WaitAsync throws TimeoutException.
            await Task.Delay(200);
            await Assert.ThrowsAsync<TimeoutException>(() => NextRecord(controller).WaitAsync(TimeSpan.FromMilliseconds(500)));
        }

        [Fact]
        public async Task Dispose_StopsMonitoringAndDisconnects()
        {
            // No using here, because the test disposes explicitly and then checks that Dispose
            // both stopped monitoring and disconnected.
            var controller = new GalilMotionController(this, Address);
            Assert.True(controller.Connect());
            await controller.StartMonitoringAsync();
            controller.Dispose();
            Assert.False(controller.Monitoring);
            Assert.False(controller.Connected);
        }
    }
}
