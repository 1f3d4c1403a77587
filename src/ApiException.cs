using System;

namespace DalriBex.Catering
{
    /// <summary>
    /// An expected, user-facing failure whose message is shown as it stands.
    /// </summary>
    internal sealed class ApiException : Exception
    {
        /// <summary>
        /// Bg.Run passes this to fail without logging it.
        /// </summary>
        public ApiException(string message) : base(message) { }
    }
}
