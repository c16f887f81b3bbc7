// Stand-in for the LocalizationManager helper: loads the English translations that the plug-in
// embeds (a YAML mapping of key to text, read by YamlDotNet) into the game's Localization.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using YamlDotNet.Serialization;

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
                    var words = new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(reader);
                    foreach (KeyValuePair<string, string> word in words)
                    {
                        Localization.instance.AddWord(word.Key, word.Value);
                    }
                }
            }
        }
    }
}
