/*
 * Holds GET, POST and PUT as static strings naming HTTP methods.
 */
namespace Allevik.Framework.RestSharp
{
    public class Method
    {
        public Method()
        {

        }
        public static string GET = "GET";

        public static string POST = "POST";

        public static string PUT = "PUT";
    }
}
