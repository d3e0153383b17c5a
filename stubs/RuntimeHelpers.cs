// Stands in for RuntimeHelpers.GetSubArray, which the C# compiler calls for a range of an array
// (args[2..]) and which .NET Framework 4.8 lacks; compiled into the net48 build only.
namespace System.Runtime.CompilerServices;

static class RuntimeHelpers
{
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}
