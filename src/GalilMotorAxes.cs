/*
 * Names axes A to H as 1 to 8, matching the record loop's index.
 */
namespace LORVARA.LordaRia.Motion.GalilMotors
{

    public enum GalilMotorAxes
    {
        A = 1,
        B = 2,
        C = 3,
        D = 4,
        E = 5,
        F = 6,
        G = 7,
        H = 8
    }
}
