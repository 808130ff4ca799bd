/*
 * Returns a new, empty browser parameter dictionary on every call.
 */
using System.Collections.Generic;

public class URLParameters
{
    public static Dictionary<string, string> GetBrowserParameters()
    {
        return new Dictionary<string, string>();
    }
}
