/*
 * Exception with a fixed message, thrown by device creation when the box id comes back empty.
 */
namespace lc4.Exceptions
{
    public class EmptyBoxIdException : Exception
    {
        public EmptyBoxIdException() : base("BoxId is not set.")
        {

        }
    }
}
