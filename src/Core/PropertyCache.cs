using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace CaldeDor.Cache
{
    /// <summary>
    /// A thread-safe map from a type to its properties by name.
    /// </summary>
    public class PropertyCache : ConcurrentDictionary<RuntimeTypeHandle, Dictionary<string, PropertyInfo>>
    {
    }
}
