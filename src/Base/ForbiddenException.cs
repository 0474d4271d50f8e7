/*
 * Exception type whose two constructors, empty and message-only, forward to ApplicationException
 * without adding any state.
 */
using System;

namespace App.Base
{
    public class ForbiddenException : ApplicationException   //403
    {
        public ForbiddenException() : base()
        {
        }

        public ForbiddenException(string message) : base(message)
        {
        }
    }
}
