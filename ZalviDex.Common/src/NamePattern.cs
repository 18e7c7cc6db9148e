namespace ZalviDex.Common
{
    /// <summary>
    /// Expands the variables of upload paths and names: %y, %mo, %d, %h, %mi, %s (now) and %fn (file name without extension).
    /// </summary>
    public static class NamePattern
    {
        public static string Expand(string pattern, string fileName)
        {
            var now = DateTime.Now;
            return pattern.Replace("%y", now.ToString("yyyy")).Replace("%mo", now.ToString("MM")).Replace("%d", now.ToString("dd"))
                .Replace("%h", now.ToString("HH")).Replace("%mi", now.ToString("mm")).Replace("%s", now.ToString("ss"))
                .Replace("%fn", Path.GetFileNameWithoutExtension(fileName));
        }
    }
}
