using System;

namespace LORVARA.LordaRia.Motion.GalilMotors
{
    /// <summary>
    /// One snapshot of a single axis, built from one status record.
    /// </summary>
    public class GalilMotorData
    {
        /// <summary>
        /// Sets the time stamp of the record in real time
        /// </summary>
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Gets or sets the motor as a number (1~8)
        /// </summary>
        public GalilMotorAxes Axis { get; set; }


        /// <summary>
        /// Gets or sets the current position of the motor
        /// </summary>
        public int CurrentPosition { get; set; }

        /// <summary>
        /// Gets or sets the current speed of the motor
        /// </summary>
        public int CurrentSpeed { get; set; }

        /// <summary>
        /// Gets or sets the current acceleration of the motor
        /// </summary>
        public int CurrentAcceleration { get; set; }

        /// <summary>
        /// Gets or sets the current deceleration of the motor
        /// </summary>
        public int CurrentDeceleration { get; set; }

        /// <summary>
        /// Gets or sets whether or not the backward switch has been hit
        /// </summary>
        public bool BackwardSwitchHit { get; set; }

        /// <summary>
        /// Gets or sets whether or not the home switch has been hit
        /// </summary>
        public bool HomeSwitchHit { get; set; }

        /// <summary>
        /// Gets or sets whether or not the forward switch has been hit
        /// </summary>
        public bool ForwardSwitchHit { get; set; }

        /// <summary>
        /// Gets or sets whether or not the motor is enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets whether or not the motor is moving
        /// </summary>
        public bool IsMoving { get; set; }
    }
}
