/*
 * Exception type with the three usual constructors, so callers can catch this failure apart from
 * other exceptions.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{
    public class SHA1EncryptionNotSupportedException : Exception
    {
        public SHA1EncryptionNotSupportedException()
        {
        }

        public SHA1EncryptionNotSupportedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Passing the cause on keeps it as InnerException, with its stack trace.
        /// </summary>
        public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
