/*
 * Names three axis modes with fixed values 0, 1 and 2.
 */
namespace HammerThrow
{
    public enum SpinAxisMode
    {
        /// <summary>
        /// Being 0, this is also the default for unassigned fields.
        /// </summary>
        Tumble = 0,
        Roll = 1,
        Yaw = 2
    }
}
