/*
 * Passes through, unchanged, any text that starts with either of two fixed prefixes, acting as the
 * string-typed transformer that the processor can select.
 */
using System;
using ZallaTix.Sdk.Interfaces;

namespace ZallaTix.Sdk.Services
{
    public class StringTransformer : IStringTransformer
    {
        /// <summary>
        /// The match is case-sensitive, and a null input throws here instead of returning false.
        /// </summary>
        public bool CanProcess(string input)
        {
            return input.StartsWith("p.on") || input.StartsWith("s.on");
        }

        public object Convert(string input)
        {
            return input;
        }

        public string Revert(object value)
        {
            if (!(value is string str))
            {
                throw new ArgumentException($"Cannot convert {value.GetType().Name} to a string");
            }

            return str;
        }

        public Type TargetType => typeof(string);
    }
}
