using System.Text.RegularExpressions;
using LanviTia.Core;

namespace LanviTia.Desktop;

internal static class WindowsSplitTunnelStore
{
    /// <summary>
    /// The excluded applications: at most 20, each a full path on a local drive to an .exe, with
    /// no "." or ".." segment, no segment ending in a dot or space (Windows would strip it) and no
    /// repeat ignoring case. Anything else throws split_invalid_policy.
    /// </summary>
    internal static string[] Validate(IEnumerable<string?> applications)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var application in applications)
        {
            if (result.Count == 20 || application is null
                || !Regex.IsMatch(application, @"\A[A-Za-z]:(\\[^\\/:*?""<>|\x00-\x1f]+)+\z")
                || !application.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || application.Split('\\').Any(x => x.EndsWith('.') || x.EndsWith(' '))
                || !seen.Add(application))
                throw new ServiceException("split_invalid_policy");
            result.Add(application);
        }
        return result.ToArray();
    }
}
