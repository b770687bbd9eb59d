using System;

namespace lc4.Exceptions;

public class LoginFailedException : Exception {
    /// <summary>
    /// Fixed message, carries no details about the cause.
    /// </summary>
    public LoginFailedException() : base("Login failed.") { }
}
