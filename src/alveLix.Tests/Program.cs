/*
 * Declares an entry point whose Main ignores its arguments and returns immediately.
 */
namespace alveLix.Tests
{
    public class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
