/*
 * Whenever the inspector flag matching is set, logs once whether id fully matches pattern, which
 * is lowercase letter or digit groups of 8, 4, 4, 4 and 12 joined by hyphens. It then clears the
 * flag.
 */
using System.Text.RegularExpressions;
using UnityEngine;

public class RegexTest : MonoBehaviour
{
    private string pattern = @"^[a-z0-9]{8}-[a-z0-9]{4}-[a-z0-9]{4}-[a-z0-9]{4}-[a-z0-9]{12}$";
    private string id = "515efe3e-4b24-4d08-b257-124598fb077b";

    private void LogRegexMatch()
    {
        Match match = Regex.Match(id, pattern);

        Debug.Log("Is match a success: " + match.Success);
    }

    public bool matching;
    private void Update()
    {
        if (matching)
        {
            LogRegexMatch();
            matching = false;
        }
    }
}
