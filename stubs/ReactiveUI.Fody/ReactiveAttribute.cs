// Stand-in for ReactiveUI.Fody (not served): the attribute alone; without the weaver a [Reactive] property is a plain one.
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
