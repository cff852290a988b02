/*
 * Picks the first registered transformer whose CanProcess accepts the scanned text, runs Convert
 * and then Revert on it, and returns the resulting string. Any failure is logged, and an empty
 * string is returned in its place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using ZallaTix.Sdk.Interfaces;

namespace ZallaTix.Sdk.Services
{
    public class TransformerProcessor
    {
        private readonly IEnumerable<IStringTransformer> _transformers;

        public TransformerProcessor(IEnumerable<IStringTransformer> transformers)
        {
            _transformers = transformers;
        }

        public string Process(string input)
        {
            try
            {
                // Registration order decides which transformer wins when several of them accept
                // the same input.
                var transformer = _transformers.FirstOrDefault(t => t.CanProcess(input));
                
                if (transformer == null)
                {
                    throw new InvalidOperationException("Unknown QR payload");
                }
                
                var value = transformer.Convert(input);
                
                return transformer.Revert(value);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message, e);
                // Callers get an empty string both for an unrecognised payload and for a
                // conversion error, so the two cases look the same to them.
                return String.Empty;
            }
        }
    }
}
