/*
 * An exception that carries a message along with the exception that caused it.
 */
namespace Cfx96
{
    public class PriviNorCfx96Exception : System.Exception
    {
        public PriviNorCfx96Exception(string message, System.Exception inner)
            : base(message, inner)
        {
        }
    }
}
