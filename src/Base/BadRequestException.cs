/*
 * Exception type with an empty and a message-only constructor, both passing straight to
 * ApplicationException.
 */
using System;

namespace App.Base
{
    public class BadRequestException : ApplicationException    //400
    {
        public BadRequestException() : base()
        {
        }

        public BadRequestException(string message) : base(message)
        {
        }
    }
}
