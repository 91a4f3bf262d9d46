using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BraraVex;
using Xunit;

public class LocaleTests
{
    /// <summary>
    /// Every Chinese string literal in src/ is a text the user may see through UiLocale.Text.
    /// </summary>
    private static IEnumerable<string> ChineseLiterals()
    {
        var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "src"))) directory = directory.Parent;
        return Directory.GetFiles(Path.Combine(directory.FullName, "src"), "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), "\"((?:[^\"\\\\\\r\\n]|\\\\.)*)\"").Cast<Match>())
            .Select(match => match.Groups[1].Value)
            .Where(text => text.Any(c => c >= '\u3000' && c <= '\u9fff' || c >= '\uff00' && c <= '\uffef'))
            .Select(Regex.Unescape).Distinct();
    }

    [Fact]
    public void EveryChineseTextHasEnglish()
    {
        var previous = UiLocale.Language;
        try
        {
            var missing = new List<string>();
            foreach (var text in ChineseLiterals())
            {
                UiLocale.Language = "en";
                // Mono's JavaScriptSerializer trims object keys, so there an entry whose text starts
                // or ends with whitespace is found only under the trimmed text.
                var english = UiLocale.Text(Type.GetType("Mono.Runtime") == null ? text : text.Trim());
                if (english == text || english.Any(c => c >= '\u4e00' && c <= '\u9fff')) missing.Add(text);
                UiLocale.Language = "zh-CN";
                Assert.Equal(text, UiLocale.Text(text));
            }
            Assert.Empty(missing);
        }
        finally { UiLocale.Language = previous; }
    }
}
