/*
 * Maps each FcpXmlVersion value to its dotted version string, such as V1_12 to "1.12".
 */
namespace Dalrenor.Core.Export;

public static class FcpXmlVersionExtensions
{
    /// <summary>
    /// A value outside the five named cases, such as an undefined integer cast to the enum, yields
    /// "1.10" instead of throwing.
    /// </summary>
    public static string ToRawValue(this FcpXmlVersion version) => version switch
    {
        FcpXmlVersion.V1_10 => "1.10",
        FcpXmlVersion.V1_11 => "1.11",
        FcpXmlVersion.V1_12 => "1.12",
        FcpXmlVersion.V1_13 => "1.13",
        FcpXmlVersion.V1_14 => "1.14",
        _ => "1.10"
    };
}
