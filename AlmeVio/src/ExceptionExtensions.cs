using System;

namespace AlmeVio
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exception as a log line: type, message, stack trace and inner exceptions.
        /// </summary>
        public static string ProcessException(this Exception ex)
        {
            return ex.ToString();
        }
    }
}
