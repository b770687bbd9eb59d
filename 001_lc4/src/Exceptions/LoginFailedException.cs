/*
 * Exception that carries only the fixed message "Login failed." and no inner exception.
 */
namespace lc4.Exceptions
{
    public class LoginFailedException : Exception
    {
        public LoginFailedException() : base("Login failed.")
        {

        }
    }
}
