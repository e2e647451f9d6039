// Stand-in for the Windows runtime: Windows.Foundation, its collections and metadata attributes.
using System;
using System.Collections.Generic;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}

namespace Windows.Foundation.Metadata
{
    public enum MarshalingType
    {
        /// <summary>
        /// Only Agile is defined here; the Windows enum also has other marshaling kinds, such as
        /// Standard.
        /// </summary>
        Agile,
    }

    public enum ThreadingModel
    {
        Both,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MarshalingBehaviorAttribute : Attribute
    {
        public MarshalingBehaviorAttribute(MarshalingType behavior)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ThreadingAttribute : Attribute
    {
        public ThreadingAttribute(ThreadingModel model)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class VersionAttribute : Attribute
    {
        public VersionAttribute(uint version)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivatableAttribute : Attribute
    {
        public ActivatableAttribute(uint version)
        {
        }
    }
}
