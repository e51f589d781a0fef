/*
 * Removes every character with code 8207 from a string and keeps the rest in order. Part titles
 * are passed through it before they are written to a scale database.
 */
using System.Collections.Generic;
using System.Linq;

namespace PlusDotNetDependencies.DBScale
{
    public static class MyStringExt
    {
        public static string FullTrim(this string input)
        {
            List<char> myInput = input.ToList();
            myInput.RemoveAll(x => x == 8207);
            return new string(myInput.ToArray());
        }
    }
}
