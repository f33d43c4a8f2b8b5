/*
 * Two compositor paths; Cpu is zero, so default(CompositorPath) selects Cpu.
 */
namespace Dalrenor.Media.Compositing;

public enum CompositorPath
{
    Cpu = 0,
    Gpu = 1
}
