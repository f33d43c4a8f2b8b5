/*
 * Lottie slot kinds; Unknown comes first, so it is the default value.
 */
namespace Dalrenor.Core.Lottie;

public enum LottieSlotKind
{
    Unknown,
    Color,
    Text,
    Scalar,
    Vector,
    Image,
}
