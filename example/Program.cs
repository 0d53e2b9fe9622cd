/*
 * Drives one controller through its whole lifecycle and prints the result of each step. It
 * connects, sets speed and acceleration on axis A, begins motion on axis B, prints records for
 * about 160 ms, then stops monitoring, disconnects and disposes. Exceptions the controller catches
 * go to Program's own Handle method. Background-operation messages arrive through the static
 * SharedEvents. Both print to the console.
 */
using LORVARA.LordaRia.Motion.GalilMotors;
using LORVARA.LordaRia.Shared;
using System;
using System.Threading.Tasks;

namespace LORVARA.LordaRia.Motion.GalilMotors.Example
{
    class Program : IExceptionHandler
    {
        public void Handle(Exception exception) => Console.WriteLine($"exception: {exception.Message}");

        static async Task Main(string[] args)
        {
            SharedEvents.BackgroundOpPerformed += (s, e) => Console.WriteLine($"log: {e.Message}");
            // The address is the first argument or the loopback address; 2 and 3 set the number of
            // axes and of digital inputs that each record carries.
            var controller = new GalilMotionController(new Program(), args.Length > 0 ? args[0] : "127.0.0.1", 2, 3);
            Console.WriteLine($"LibraryVersion: {controller.LibraryVersion}");
            // Subscribed before monitoring starts, so the first record is printed too.
            controller.NewRecordReceived += (s, e) =>
            {
                foreach (var m in e.MotorData)
                    Console.WriteLine($"  {m.Axis} {m.TimeStamp:HH:mm:ss.fff} position {m.CurrentPosition} speed {m.CurrentSpeed} acceleration {m.CurrentAcceleration} moving {m.IsMoving} enabled {m.Enabled} switches back/home/forward {m.BackwardSwitchHit}/{m.HomeSwitchHit}/{m.ForwardSwitchHit}");
                Console.WriteLine($"  inputs {string.Join(",", e.DigitalInputs)} CycleTime {controller.CycleTime:F0} ms");
            };

            Console.WriteLine($"ConnectAsync: {await controller.ConnectAsync()}");
            Console.WriteLine($"SendWithValue SP A 5000: {controller.SendWithValue("SP", GalilMotorAxes.A, 5000)}");
            Console.WriteLine($"SendWithValue AC A 256000: {controller.SendWithValue("AC", GalilMotorAxes.A, 256000)}");
            Console.WriteLine($"Send BG B: {controller.Send("BG", GalilMotorAxes.B)}");
            await controller.StartMonitoringAsync();
            Console.WriteLine($"Monitoring: {controller.Monitoring}");
            // The 160 ms pause is all that bounds how many records print before monitoring stops.
            await Task.Delay(160);
            await controller.StopMonitoringAsync();
            Console.WriteLine($"Monitoring after stop: {controller.Monitoring}");
            Console.WriteLine($"DisconnectAsync: {await controller.DisconnectAsync()}");
            controller.Dispose();
            Console.WriteLine("Disposed");
        }
    }
}
