using System;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>The data object a drag hand-off carries: the object itself, one made by the caller's factory, or a wrapper.</summary>
    internal static class AsyncFutureDrop
    {
        public static DataObject UnwrapOrCaller(object handoff)
        {
            var data = handoff as DataObject;
            if (data != null) return data;
            var factory = handoff as Func<DataObject>;
            return factory != null ? factory() : new DataObject(handoff);
        }
    }
}
