/*
 * A message-only exception that PaymentConfirmViewModel passes to its error callback from the
 * cancel command.
 */
using System;

namespace ZallaTix.Sdk.Exceptions
{
    /// <summary>
    /// Кассир отменил операцию
    /// </summary>
    public class CancellationOperationException : Exception
    {
        public CancellationOperationException(string message) : base(message)
        {
        }
    }
}
