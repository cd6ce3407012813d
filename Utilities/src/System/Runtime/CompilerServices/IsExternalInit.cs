/*
 * Supplies the marker type C# needs for init accessors on older frameworks.
 */
namespace System.Runtime.CompilerServices;

public class IsExternalInit
{
}
