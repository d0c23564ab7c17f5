/*
 * Gives strings a URLEncode extension that hands the text to HttpUtility.UrlEncode.
 */
using System.Web;

namespace Functions
{
    public static class Extensions
    {
        public static string URLEncode(this string text)
        {
            return HttpUtility.UrlEncode(text);
        }
    }
}
