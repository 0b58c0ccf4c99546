/*
 * Exception that SendSms throws when the reply page lacks the success text; its constructors only
 * pass their arguments to Exception.
 */
using System;

namespace Drarevik
{
    public class DrarevikException : Exception
    {
        public DrarevikException(string message)
            : base(message)
        {
        }

        public DrarevikException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
