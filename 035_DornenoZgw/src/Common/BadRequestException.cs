using System;

namespace Dorneno.Zgw.Exceptions
{
    /// <summary>
    /// The request cannot be handled as sent (the API host answers 400).
    /// </summary>
    public class BadRequestException : Exception
    {
        public BadRequestException(string message) : base(message)
        {
        }
    }
}
