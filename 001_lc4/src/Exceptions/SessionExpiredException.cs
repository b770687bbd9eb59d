/*
 * Exception whose message is the box id followed by an expiry notice, for example "B1 Session has
 * expired. Please log in again."
 */
namespace lc4.Exceptions
{
    public class SessionExpiredException : Exception
    {
        public SessionExpiredException(string boxId) : base(boxId + " Session has expired. Please log in again.")
        {

        }
    }
}
