using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace TormeRa.Tests
{
    /// <summary>
    /// Every resource key that src/ looks up by a literal (App.GetString/GetColor/GetBrush, FindResource,
    /// TryFindResource, Resources["…"], and the message ids handed to the methods that look them up) has a
    /// value of the right kind in App.xaml or a dictionary it merges.
    /// </summary>
    public class ResourceKeysTests
    {
        private static readonly XNamespace s_xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        // Calls whose string-literal arguments are resource keys (App's own Get* only, not e.g. HighlightColorUtility.GetColor).
        private static readonly Regex s_keyCall = new Regex(@"(?:(?:\bApp\.|(?<![\w.]))(GetString|GetColor|GetBrush)|\b(FindResource|TryFindResource|DisplaySimpleMessage|DisplaySimpleQuestion|InternalDisplayMessage|DisplayMessage|DisplayWarningMessage|SetErrorMessage|ConfirmationDialogText|DownloadProgressDialogBox|OpenDownloadedBookDialogBox|ColorTheme|RmsdkErrorInformation<\w+>))\s*\(");
        private static readonly Regex s_literal = new Regex("(?<!@)\"([^\"\\\\]*)\"");

        [Fact]
        public void EveryKeyTheCodeLooksUpHasAValue()
        {
            string src = FindSourceFolder();
            var resources = LoadApplicationResources(src);
            var missing = new List<string>();

            foreach (var use in FindKeyUses(src))
            {
                XElement value;
                // A page's own FindResource also sees the resources of its markup.
                if (!resources.TryGetValue(use.Key, out value) && use.Kind == null && File.Exists(use.Markup))
                    value = XDocument.Load(use.Markup).Descendants().FirstOrDefault(e => (string)e.Attribute(s_xaml + "Key") == use.Key);
                if (value == null)
                    missing.Add(use.Key + " (" + use.Where + ")");
                else if (use.Kind != null && value.Name.LocalName != use.Kind)
                    missing.Add(use.Key + " is a " + value.Name.LocalName + ", wanted " + use.Kind + " (" + use.Where + ")");
                else if (value.Name.LocalName == "String" && string.IsNullOrEmpty(value.Value))
                    missing.Add(use.Key + " is empty (" + use.Where + ")");
            }

            Assert.Empty(missing.Distinct());
        }

        private class KeyUse
        {
            public string Key, Kind, Where, Markup;
        }

        private static IEnumerable<KeyUse> FindKeyUses(string src)
        {
            foreach (string file in Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories))
            {
                if (file.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar) ||
                    file.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar))
                    continue;
                string text = File.ReadAllText(file);
                string where = Path.GetFileName(file);

                foreach (Match call in s_keyCall.Matches(text))
                {
                    string method = call.Groups[1].Value + call.Groups[2].Value;
                    var arguments = Arguments(text, call.Index + call.Length);
                    // RmsdkErrorInformation's first argument is the engine's error code, not a key.
                    for (int i = method.StartsWith("RmsdkErrorInformation") ? 1 : 0; i < arguments.Count; i++)
                    {
                        string kind = "String";
                        if (method == "GetColor" || (method == "ColorTheme" && i > 0))
                            kind = "Color";
                        else if (method == "GetBrush")
                            kind = "SolidColorBrush";
                        else if (method.EndsWith("FindResource"))
                            kind = null;
                        foreach (Match literal in s_literal.Matches(arguments[i]))
                            yield return new KeyUse { Key = literal.Groups[1].Value, Kind = kind, Where = where + " " + method, Markup = file.EndsWith(".xaml.cs") ? file.Substring(0, file.Length - 3) : null };
                    }
                }

                foreach (Match m in Regex.Matches(text, "Resources\\[\"([^\"]+)\"\\]"))
                    yield return new KeyUse { Key = m.Groups[1].Value, Where = where };
                foreach (Match m in Regex.Matches(text, "const string c_\\w*ResourceId\\s*=\\s*\"([^\"]+)\""))
                    yield return new KeyUse { Key = m.Groups[1].Value, Kind = "String", Where = where };
            }
        }

        /// <summary>The arguments of the call whose opening parenthesis is just before start.</summary>
        private static List<string> Arguments(string text, int start)
        {
            var arguments = new List<string>();
            int depth = 1, argumentStart = start, i = start;
            for (; i < text.Length && depth > 0; i++)
            {
                if (text[i] == '"')
                {
                    for (i++; i < text.Length && text[i] != '"'; i++)
                        if (text[i] == '\\') i++;
                }
                else if (text[i] == '(') depth++;
                else if (text[i] == ')') depth--;
                else if (text[i] == ',' && depth == 1)
                {
                    arguments.Add(text.Substring(argumentStart, i - argumentStart));
                    argumentStart = i + 1;
                }
            }
            arguments.Add(text.Substring(argumentStart, i - 1 - argumentStart));
            return arguments;
        }

        private static Dictionary<string, XElement> LoadApplicationResources(string src)
        {
            var resources = new Dictionary<string, XElement>();
            var app = XDocument.Load(Path.Combine(src, "Pages", "App.xaml"));
            var dictionaries = new List<XDocument> { app };
            foreach (var merged in app.Descendants().Where(e => e.Name.LocalName == "ResourceDictionary" && e.Attribute("Source") != null))
            {
                string relative = merged.Attribute("Source").Value.Replace("/TormeRa;component/", "");
                dictionaries.Add(XDocument.Load(Path.Combine(src, relative)));
            }
            foreach (var element in dictionaries.SelectMany(d => d.Descendants()))
            {
                var key = element.Attribute(s_xaml + "Key");
                if (key != null)
                    resources[key.Value] = element;
            }
            return resources;
        }

        private static string FindSourceFolder()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string src = Path.Combine(dir.FullName, "src");
                if (File.Exists(Path.Combine(src, "Pages", "App.xaml")))
                    return src;
            }
            throw new DirectoryNotFoundException("src/Pages/App.xaml not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
