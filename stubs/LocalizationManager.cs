// Stand-in for the LocalizationManager helper: loads the English translations that the plug-in
// embeds ("key: text" lines, the text in quotes where it ends in a space) into the game's Localization.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace LocalizationManager
{
    public static class Localizer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                if (!resource.EndsWith("English.yml", StringComparison.Ordinal)) continue;
                using (var reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
                {
                    for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        int colon = line.IndexOf(':');
                        if (colon <= 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                        string text = line.Substring(colon + 1).Trim();
                        if (text.Length > 1 && text.StartsWith("\"") && text.EndsWith("\"")) text = text.Substring(1, text.Length - 2);
                        Localization.instance.AddWord(line.Substring(0, colon).Trim(), text);
                    }
                }
            }
        }
    }
}
