/*
 * Reads query parameters from a custom-protocol URL passed on the process command line. The
 * protocol comes from the customization settings, the first argument containing it is parsed as a
 * Uri, and its query is split into a key/value dictionary. An empty dictionary is returned when no
 * protocol is configured or no argument matches.
 */
using System.Collections.Generic;
using Spaces;
using UnityEngine;
public class CommandlineURLParameters
{
    public static Dictionary<string, string> GetURLParameters()
    {
        Dictionary<string, string> urlParameters = new Dictionary<string, string>();
        string urldata = null;

        string urlProtocol = CustomizationLoader.Instance.customizationSetting.customURLProtocol;
        if(urlProtocol == null || urlProtocol == "")
        {
            Debug.LogWarning("No customURLProtocol defined in CustomizationSettings.");
            return urlParameters;
        }

        foreach (string arg in System.Environment.GetCommandLineArgs())
        {
            // Contains is a substring test, so the protocol text may appear anywhere in the
            // argument.
            if (arg.Contains(urlProtocol))
            {
                urldata = arg;
                break;
            }
        }
        if (urldata == null)
        {
            return urlParameters;
        }

        // An argument that is not a well-formed absolute URI makes this constructor throw.
        System.Uri parsedURI = new System.Uri(urldata);
        string query = parsedURI.Query;

        // Uri.Query keeps the leading '?', so it is stripped before splitting.
        if(query.Length > 0 && query[0] == '?')
            query = query.Substring(1);

        foreach(string param in query.Split(new char[] { '&' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            // RemoveEmptyEntries means "a=" yields one part and "a=b=c" three, so both reach the
            // else branch; for example "a=" is stored as key "a=" with value "". Only values are
            // unescaped, never keys.
            string[] kv = param.Split(new char[] { '=' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (kv.Length == 0)
                continue;
            else if(kv.Length == 2)
            {
                string val = System.Uri.UnescapeDataString(kv[1]);
                // A repeated key keeps the last value, so ?x=1&x=2 gives x = "2".
                if (urlParameters.ContainsKey(kv[0]))
                {
                    urlParameters[kv[0]] = val;
                }
                else
                {
                    urlParameters.Add(kv[0], val);
                }
            }
            else
            {
                if (urlParameters.ContainsKey(param))
                {
                    urlParameters[param] = "";
                }
                else
                {
                    urlParameters.Add(param, "");
                }
            }
        }
        return urlParameters;
    }
}
