using System.Text.RegularExpressions;

namespace ZalviDex.Common
{
    /// <summary>
    /// Expands the name-pattern variables of remote paths: %y %mo %d %h %mi %s (now) and %fn (file name without extension).
    /// </summary>
    public static class NamePattern
    {
        public static string Expand(string pattern, string fileName)
        {
            var now = DateTime.Now;
            return Regex.Replace(pattern, "%(y|mo|d|h|mi|s|fn)", match => match.Groups[1].Value switch
            {
                "y" => now.ToString("yyyy"),
                "mo" => now.ToString("MM"),
                "d" => now.ToString("dd"),
                "h" => now.ToString("HH"),
                "mi" => now.ToString("mm"),
                "s" => now.ToString("ss"),
                _ => Path.GetFileNameWithoutExtension(fileName),
            });
        }
    }
}
