/*
 * Creates COM objects from a ProgID and calls their methods or reads and writes their properties
 * by name through reflection's InvokeMember, so no interop types are needed.
 * GetStringArrayProperty is built on GetProperty.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Versioning;

namespace OpenDicomBurn.Infrastructure.Media;

/// <summary>
/// Small late-bound COM invocation helpers for IMAPI2.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ImapiCom
{
    public static object CreateInstance(string progId)
    {
        // Passing throwOnError true makes an unregistered ProgID throw here rather than yield a
        // null type.
        var type = Type.GetTypeFromProgID(progId, throwOnError: true)!;
        return Activator.CreateInstance(type)!;
    }

    public static object? InvokeMethod(object comObject, string name, params object?[] args)
    {
        return comObject.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, comObject, args);
    }

    public static object? GetProperty(object comObject, string name, params object?[] args)
    {
        return comObject.GetType().InvokeMember(name, BindingFlags.GetProperty, null, comObject, args);
    }

    public static void SetProperty(object comObject, string name, object? value)
    {
        // The single value is wrapped in a one-element argument array.
        comObject.GetType().InvokeMember(name, BindingFlags.SetProperty, null, comObject, [value]);
    }

    /// <summary>
    /// Being an iterator, this reads the property only when enumeration starts. It yields nothing
    /// if the result isn't an object array, and it skips elements that aren't strings.
    /// </summary>
    public static IEnumerable<string> GetStringArrayProperty(object comObject, string name)
    {
        if (GetProperty(comObject, name) is object?[] items)
        {
            foreach (var item in items)
            {
                if (item is string s)
                {
                    yield return s;
                }
            }
        }
    }
}
