using System;
using System.Collections.Generic;

namespace LORVARA.LordaRia.Motion.GalilMotors
{
    /// <summary>
    /// Carries one record: motor data in axis order A upward and inputs in order from input 1.
    /// </summary>
    public class NewGalilRecordEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets a list of <see cref="GalilMotorData"/> containing the motors data
        /// </summary>
        public List<GalilMotorData> MotorData { get; set; }

        /// <summary>
        /// Gets or sets a boolean array of digital inputs
        /// </summary>
        public bool[] DigitalInputs { get; set; }
    }
}
