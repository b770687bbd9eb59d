using System;

namespace lc4.Exceptions;

public class SessionExpiredException : Exception {
    /// <summary>
    /// The message includes the box identifier.
    /// </summary>
    public SessionExpiredException(string boxId) : base($"{boxId} Session has expired. Please log in again.") { }
}
