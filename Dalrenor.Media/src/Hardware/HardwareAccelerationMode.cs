/*
 * Acceleration modes; Software is zero, so an unset field means Software.
 */
namespace Dalrenor.Media.Hardware;

public enum HardwareAccelerationMode
{
    Software = 0,
    PreferHardware = 1,
    ForceHardwareWhereAvailable = 2
}
