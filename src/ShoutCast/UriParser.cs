/*
 * Converts a string to a Uri without letting construction errors escape.
 */
using System;

namespace Garrador.Yawr.ShoutCast
{
    public static class UriParser
    {
        public static bool Parse(string url, out Uri uri)
        {
            try
            {
                uri = new Uri(url);
            }
            catch (Exception)
            {
                uri = null;
                return false;
            }

            return true;
        }
    }
}
