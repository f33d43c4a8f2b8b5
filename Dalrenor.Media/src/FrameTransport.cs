/*
 * Frame transports; AnonymousPipe is zero, so it is the enum's default value.
 */
namespace Dalrenor.Media;

public enum FrameTransport
{
    AnonymousPipe = 0,
    NamedPipe = 1
}
