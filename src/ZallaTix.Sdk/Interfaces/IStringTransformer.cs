/*
 * Declares a converter that tests a string, turns it into an object, and turns one back.
 */
using System;

namespace ZallaTix.Sdk.Interfaces
{
    public interface IStringTransformer
    {
        bool CanProcess(string input);

        object Convert(string input);

        string Revert(object value);

        Type TargetType { get; }
    }
}
