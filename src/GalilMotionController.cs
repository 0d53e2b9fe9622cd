/*
 * Wraps a Galil motion controller for connecting, disconnecting, sending axis commands and
 * streaming status records. Connect must succeed before StartMonitoring or Send has any effect,
 * because each checks the Connected flag first. StartMonitoring subscribes
 * GalilController_onRecord and starts periodic records. Each record is turned into one
 * GalilMotorData per configured axis plus the digital input states, timed against the previous
 * record, and raised through NewRecordReceived. StartMonitoring and StopMonitoring share a lock so
 * the flag, the subscription and the record stream change together. Dispose stops monitoring and
 * then disconnects.
 */
using LORVARA.LordaRia.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORVARA.LordaRia.Motion.GalilMotors
{
    public partial class GalilMotionController : IDisposable
    {
        protected readonly IExceptionHandler ExceptionHandler;
        protected Galil.Galil galilController;
        private bool disposedValue;
        /// <summary>
        /// Serializes StartMonitoring and StopMonitoring so the Monitoring flag and the onRecord
        /// subscription never disagree.
        /// </summary>
        readonly object monitoringLock = new object();
        /// <summary>
        /// Written by StartMonitoring and by each record, so that CycleTime measures the gap since
        /// the previous record or since monitoring began.
        /// </summary>
        protected DateTime lastCycle = DateTime.Now;


        /// <summary>
        /// Axes and inputs are both limited to 1..8 because the record handler reads one value per
        /// axis and per input by index.
        /// </summary>
        public GalilMotionController(IExceptionHandler exceptionHandler, string IP, uint totalNumberOfAxes = 4, uint totalDigitalInputs = 8, bool udpConnection = false)
        {
            if (string.IsNullOrWhiteSpace(IP)) throw new ArgumentException("The IP address of a Galil motion controller cannot be null or empty.", nameof(IP));
            if (totalNumberOfAxes == 0 || totalNumberOfAxes > 8) throw new ArgumentException("The total number of axes is invalid. It should be higher than 0 and lower than 9.", nameof(totalNumberOfAxes));
            if (totalDigitalInputs == 0 || totalDigitalInputs > 8) throw new ArgumentException("The total number of digital inputs is invalid. It should be higher than 0 and lower than 9.", nameof(totalDigitalInputs));
            // UDP is selected by appending options to the address string, so IP holds the full
            // address including those options.
            if (udpConnection) this.IP = IP + " -udp -s";
            else this.IP = IP;
            // UdpConnection keeps the caller's choice, while IP holds the extended address string.
            UdpConnection = udpConnection;
            this.ExceptionHandler = exceptionHandler;
            TotalNumberOfAxes = totalNumberOfAxes;
            TotalDigitalInputs = totalDigitalInputs;
            galilController = new Galil.Galil();
            // The library object is created here, so LibraryVersion is available before any
            // connection.
            LibraryVersion = galilController.libraryVersion();
        }

        #region Public Properties

        public string IP { get; protected set; }

        public bool UdpConnection { get; protected set; }

        public string LibraryVersion { get; protected set; }

        public uint TotalNumberOfAxes { get; protected set; }

        public uint TotalDigitalInputs { get; protected set; }

        public bool Connected { get; set; }

        public double CycleTime { get; set; }

        public bool Monitoring { get; set; }

        #endregion

        #region Public Events

        public event EventHandler<NewGalilRecordEventArgs> NewRecordReceived;

        #endregion

        #region Public Methods

        /// <summary>
        /// Connects to the Galil motion controller defined by the IP
        /// </summary>
        public bool Connect()
        {
            // An existing connection is reused: calling again while connected returns true without
            // touching the controller.
            if (!Connected)
            {
                try
                {
                    galilController.address = IP;
                    // The timeout is set before connection() so it applies to the connection
                    // attempt itself.
                    galilController.timeout_ms = 2000;
                    galilController.connection();
                    Connected = true;
                    LogAction($"Connection successful to Galil motion controller ({IP})");
                    return true;
                }
                catch(Exception ex)
                {
                    LogAction($"Failed to connect to Galil motion controller ({IP})");
                    ExceptionHandler?.Handle(ex);
                    Connected = false;
                    return false;
                }
            }

            return true;

        }

        public bool Disconnect()
        {
            if (Connected)
            {
                try
                {
                    // Disconnecting is done by assigning the address the text OFFLINE, not by a
                    // separate call.
                    galilController.address = "OFFLINE";
                    Connected = false;
                    return true;
                }
                catch (System.Runtime.InteropServices.COMException cEx)
                {
                    ExceptionHandler?.Handle(cEx);
                    LogAction($"Failed to Disconnect from Galil motion controller ({IP})");
                    LogAction($"Error message ----------------\r\n{cEx.Message}");
                    // Connected is cleared even when disconnecting fails, so a later Connect will
                    // try a fresh connection.
                    Connected = false;
                    return false;
                }
                catch (Exception ex)
                {
                    // Exceptions other than COMException are only logged here and are not passed
                    // to the exception handler.
                    LogAction($"Failed to Disconnect from Galil motion controller ({IP})");
                    LogAction($"Error message ----------------\r\n{ex.Message}");
                    Connected = false;
                    return false;
                }
            }

            // Returns true when there was nothing to disconnect.
            return true;


        }

        public Task<bool> ConnectAsync()
        {
            // Runs the blocking connection attempt on a thread-pool thread so callers can await
            // it.
            return Task.Run(() => Connect());
        }

        public Task<bool> DisconnectAsync()
        {
            return Task.Run(() => Disconnect());
        }

        public Task StartMonitoringAsync()
        {
            // The period is fixed at 50 ms here; use StartMonitoring directly for another rate.
            return Task.Run(() => StartMonitoring(50));
        }

        public Task StopMonitoringAsync()
        {
            return Task.Run(() => StopMonitoring());
        }

        /// <summary>
        /// Starts the status records of a connected Galil motion controller
        /// </summary>
        /// <param name="period">Time between two records in ms</param>
        public void StartMonitoring(int period)
        {
            lock (monitoringLock)
            {
                // Does nothing when not connected or already monitoring, so repeated calls never
                // add a second handler.
                if (Connected && !Monitoring)
                {
                    try
                    {
                        // The handler is attached before records start so the first record is not
                        // missed.
                        galilController.onRecord += GalilController_onRecord;
                        // Reset so the first CycleTime is measured from now rather than from
                        // construction or an earlier session.
                        lastCycle = DateTime.Now;
                        galilController.recordsStart(period);
                        Monitoring = true;
                    }
                    catch (Exception error)
                    {
                        ExceptionHandler?.Handle(error);
                    }
                }
            }
        }

        public void StopMonitoring()
        {
            lock (monitoringLock)
            {
                if (Monitoring)
                {
                    // A period of 0 is used to end the record stream before the handler is
                    // detached.
                    galilController.recordsStart(0);
                    galilController.onRecord -= GalilController_onRecord;
                    Monitoring = false;
                }
            }
        }

        /// <summary>
        /// Sends a command to a Galil motion controller without a value
        /// </summary>
        /// <param name="command">Command to be sent to a Galil motion controller</param>
        /// <param name="axis">Axis associated with the command</param>
        public bool Send(string command, GalilMotorAxes axis)
        {
            if (Connected)
            {
                try
                {
                    // The axis letter is appended to the command, for example "SH" with axis A
                    // gives "SHA".
                    galilController?.commandValue($"{command}{axis}");
                    return true;
                }
                catch(System.Runtime.InteropServices.COMException error)
                {
                    ExceptionHandler?.Handle(error);
                    return false;
                }
                catch (Exception error)
                {
                    ExceptionHandler?.Handle(error);
                    return false;
                }
                
            }

            // Returns false when not connected, without raising an error.
            return false;
        }

        /// <summary>
        /// Sends a command to a Galil motion controller with an associated int value
        /// </summary>
        /// <param name="command">Command to be sent to a Galil motion controller</param>
        /// <param name="axis">Axis associated with the command</param>
        /// <param name="value">Value to be sent with the command</param>
        public bool SendWithValue(string command, GalilMotorAxes axis, int value)
        {
            if (Connected)
            {
                try
                {
                    // Builds an assignment, for example "SP" with axis B and 1000 gives
                    // "SPB=1000".
                    galilController?.commandValue($"{command}{axis}={value}");
                    return true;
                }
                catch(System.Runtime.InteropServices.COMException error)
                {
                    ExceptionHandler?.Handle(error);
                    return false;
                }
                catch (Exception error)
                {
                    ExceptionHandler?.Handle(error);
                    return false;
                }
                
            }

            return false;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reports an action message as a background operation and returns the current time
        /// </summary>
        private DateTime LogAction(string actionMessage)
        {
            // Raises the shared background-operation event; callers here ignore the returned time.
            SharedEvents.OnBackgroundOpPerformed(this, new BaseBackgroundOpPerformedEventArgs
            {
                Message = actionMessage,
            });

            return DateTime.Now;
        }

        /// <summary>
        /// Builds one snapshot from a record: motor data for axes 1..TotalNumberOfAxes, then the
        /// digital inputs, then the cycle time, then raises the event.
        /// </summary>
        private void GalilController_onRecord(object record)
        {

            var tempMotorsList = new List<GalilMotorData>();

            // The index runs from 1 because GalilMotorAxes starts at A = 1; with 4 axes it
            // produces A, B, C and D.
            for (int i = 1; i < TotalNumberOfAxes + 1; i++)
            {
                var axis = (GalilMotorAxes)i;

                // Keys are the field name plus the axis letter, such as "_RPA". Acceleration and
                // deceleration use the lowercase letter ("_ACa"). Speed, acceleration and
                // deceleration are stored as absolute values. The limit-switch and motor-off
                // values are inverted, so a value of 0 reads as a hit switch or an enabled motor.
                var motor = new GalilMotorData
                {
                    Axis = axis,
                    TimeStamp = DateTime.Now,
                    CurrentPosition = (int)galilController.sourceValue(record, "_RP" + axis),
                    CurrentSpeed = Math.Abs((int)galilController.sourceValue(record, "_TV" + axis)),
                    CurrentAcceleration = Math.Abs((int)galilController.sourceValue(record, "_AC" + axis.ToString().ToLower())),
                    CurrentDeceleration = Math.Abs((int)galilController.sourceValue(record, "_DC" + axis.ToString().ToLower())),
                    BackwardSwitchHit = !Convert.ToBoolean(galilController.sourceValue(record, "_LR" + axis)),
                    HomeSwitchHit = Convert.ToBoolean(galilController.sourceValue(record, "_HM" + axis)),
                    ForwardSwitchHit = !Convert.ToBoolean(galilController.sourceValue(record, "_LF" + axis)),
                    Enabled = !Convert.ToBoolean(galilController.sourceValue(record, "_MO" + axis)),
                    IsMoving = Convert.ToBoolean(galilController.sourceValue(record, "_BG" + axis))
                };

                tempMotorsList.Add(motor);
            }

            var tempInputs = new bool[TotalDigitalInputs];

            for (int i = 0; i < TotalDigitalInputs; i++)
            {
                // Input keys are zero-padded to two digits: i = 0 reads "@IN[01]" and i = 7 reads
                // "@IN[08]".
                tempInputs[i] = Convert.ToBoolean(galilController.sourceValue(record, $"@IN[0{i + 1}]"));
            }

            // Milliseconds since the previous record; with 50 ms records this is near 50.
            CycleTime = DateTime.Now.Subtract(lastCycle).TotalMilliseconds;
            lastCycle = DateTime.Now;

            var newRecordEventArgs = new NewGalilRecordEventArgs
            {
                MotorData = tempMotorsList,
                DigitalInputs = tempInputs
            };

            // Subscribers get fresh list and array instances for every record.
            NewRecordReceived?.Invoke(this, newRecordEventArgs);

        }

        private void OnInterruptionArrived(int status)
        {

        }

        #endregion

        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Records are stopped before disconnecting so no record handler runs against a
                    // closed connection.
                    StopMonitoring();
                    Disconnect();
                }

                // Cleared even when not disposing; later Send calls skip the command through the
                // null-conditional call.
                galilController = null;
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

    }
}
