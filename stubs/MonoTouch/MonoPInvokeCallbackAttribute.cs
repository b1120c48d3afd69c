// Stand-in for Xamarin.iOS's MonoTouch.MonoPInvokeCallbackAttribute, which no registry here serves.
// On iOS it marks a static method that native code calls back; elsewhere it changes nothing.
using System;

namespace MonoTouch
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type delegateType)
        {
        }
    }
}
