/*
 * Four proxy states; NotWarranted is zero, the value an unset field holds.
 */
namespace Dalrenor.Media.Cache;

public enum ProxyState
{
    NotWarranted = 0,
    Generating = 1,
    Ready = 2,
    Failed = 3
}
