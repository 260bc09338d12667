/*
 * Replaces the English strings that KizunaMod's panel builds with entries from the game's current
 * language, using tokens made of a prefix and the English text. Awake checks that KizunaMod is
 * loaded, finds its book, text and label methods by reflection, compiles the templates and
 * installs Harmony prefixes. Each prefix goes through Translate, which caches per language and
 * falls back from an exact token to the first template that both matches and has an entry, filling
 * its placeholders recursively. On each language change a self-test walks KizunaMod's static data
 * for Text objects and logs how many have a translation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace Torrenix.KizunaPanel
{
    // The KIZUNA panel builds its text itself in English. This plugin swaps that text for what the
    // current language gives under the token Prefix + English text.
    //
    // Three paths are patched:
    //  * the book's phrases (KizunaBook.Pick) and the text fields (KizunaBook.Text.Now),
    //    looked up by their exact English;
    //  * the Label calls of the lobby, the team-up HUD and the scroll.
    //
    // Templates: some lines interpolate values ("<b>{0}</b>: {1}"). They are keyed by their own
    // English text, matched against what the builder produces, with the generated pieces
    // translated again.
    //
    // Texts without a translation keep their English.
    [BepInPlugin(Guid, "NarutoCollection - Kizuna panel translations", "1.0.0")]
    [BepInDependency(KizunaGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class KizunaPanelPlugin : BaseUnityPlugin
    {
        public const string Guid = "torrenix.narutocollection.kizunapanel";
        public const string KizunaGuid = "com.Zerneas.KizunaMod";
        /// <summary>
        /// A lookup token is this prefix followed by the whole English text, markup included, so
        /// the template "{0} shinobi" is looked up as KIZUNA_PANEL:{0} shinobi.
        /// </summary>
        public const string Prefix = "KIZUNA_PANEL:";

        // The placeholder tokens here must be spelled exactly as KizunaMod spells them.
        private static readonly string[] templateKeys =
        {
            "<b>{0}</b>: {1}",
            "{0}'S GIFT",
            "<b>REACHES YOU</b>  when someone in your team plays {0}.",
            "<color=#F2A040><b>COMBINED</b></color> <color=#8C8785>· {0} together · to be renewed soon</color>",
            "{0} shinobi",
            "<color=#F2A040><b>COMBINED</b></color>  <color=#8C8785>· both press{0}together (within 1 s), within 30 m, untransformed; once per stage</color>",
        };

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Verbose;

        private static Harmony harmony;
        /// <summary>
        /// One regex per template key, kept in the order of templateKeys; Resolve stops at the
        /// first match that has an entry, so this order decides between overlapping templates.
        /// Filled once in Awake and stays empty when KizunaMod is absent or its hooks are not
        /// found.
        /// </summary>
        private static readonly List<KeyValuePair<Regex, string>> templates = new List<KeyValuePair<Regex, string>>();

        // English -> whatever the current language gives. Cleared on a language change.
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// English texts already written to the verbose log for the current language, so each is
        /// logged at most once until the language changes.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Language name the cache was filled for, compared on every Translate call.
        /// </summary>
        private static string cachedLang;

        private void Awake()
        {
            Log = Logger;
            Verbose = Config.Bind("Log", "Log every swapped text", false,
                "Writes to the BepInEx log each Kizuna text swapped and each one still without translation, once per language.");

            // Without KizunaMod nothing is patched and SelfTest is never subscribed; the soft
            // dependency lets the plugin load either way.
            if (!Chainloader.PluginInfos.ContainsKey(KizunaGuid))
            {
                Log.LogInfo("KizunaMod is not installed: nothing to translate in the KIZUNA panel.");
                return;
            }

            Type book = AccessTools.TypeByName("KizunaMod.KizunaBook");
            MethodInfo pick = book == null ? null : AccessTools.Method(book, "Pick", new[] { typeof(string), typeof(string) });
            Type text = book == null ? null : AccessTools.Inner(book, "Text");
            MethodInfo now = text == null ? null : AccessTools.PropertyGetter(text, "Now");
            // Both hooks must exist; if either is missing the plugin patches nothing at all, not
            // even the Label methods.
            if (pick == null || now == null)
            {
                Log.LogWarning("KizunaMod changed (KizunaBook.Pick / Text.Now not found): the KIZUNA panel is left as it is.");
                return;
            }

            // Compiled before any patch is installed, so Resolve already sees every template the
            // first time a prefix runs.
            foreach (string key in templateKeys)
            {
                templates.Add(new KeyValuePair<Regex, string>(Compile(key), key));
            }

            harmony = new Harmony(Guid);
            Patch(pick, nameof(PickPrefix));
            Patch(now, nameof(NowPrefix));

            // Every Label method of the holder classes whose third parameter is the text.
            foreach (string holder in new[] { "KizunaMod.KizunaLobby", "KizunaMod.KizunaTeamUpHud", "KizunaMod.KizunaScroll" })
            {
                Type type = AccessTools.TypeByName(holder);
                if (type == null)
                {
                    continue;
                }
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
                {
                    if (method.Name != "Label")
                    {
                        continue;
                    }
                    ParameterInfo[] parameters = method.GetParameters();
                    // A Label method qualifies only with at least three parameters and a third one
                    // that is a string named text, the name LabelPrefix takes by reference; other
                    // overloads stay unpatched.
                    if (parameters.Length > 2 && parameters[2].Name == "text" && parameters[2].ParameterType == typeof(string))
                    {
                        Patch(method, nameof(LabelPrefix));
                    }
                }
            }

            // SelfTest runs on every language change, never on its own at startup.
            Language.onCurrentLanguageChanged += SelfTest;
            Log.LogInfo("KIZUNA panel translations ready.");
        }

        private static void Patch(MethodBase target, string prefix)
        {
            try
            {
                // A failed patch is only logged, so the remaining hooks are still installed.
                harmony.Patch(target, prefix: new HarmonyMethod(typeof(KizunaPanelPlugin), prefix));
            }
            catch (Exception e)
            {
                Log.LogError("Could not patch " + target.DeclaringType?.Name + "." + target.Name + ": " + e.Message);
            }
        }

        // "<b>{0}</b>: {1}" -> ^<b>(?<g0>.*?)</b>: (?<g1>.*?)$
        private static Regex Compile(string template)
        {
            var pattern = new StringBuilder("^");
            int last = 0;
            // Only single-digit placeholders {0} to {9} become groups, matching the ten group
            // names Resolve reads back.
            foreach (Match m in Regex.Matches(template, @"\{(\d)\}"))
            {
                pattern.Append(Regex.Escape(template.Substring(last, m.Index - last)));
                // Lazy groups together with the ^ and $ anchors still force a match of the whole
                // line: with "{0} shinobi" and the line "Leaf shinobi", g0 is "Leaf".
                pattern.Append("(?<g").Append(m.Groups[1].Value).Append(">.*?)");
                last = m.Index + m.Length;
            }
            pattern.Append(Regex.Escape(template.Substring(last))).Append('$');
            // Singleline lets a placeholder span newlines inside a multi-line label.
            return new Regex(pattern.ToString(), RegexOptions.CultureInvariant | RegexOptions.Singleline);
        }

        // No language, English or Spanish: the panel is left as it is.
        private static bool Untouched(string lang)
        {
            // Only the exact name en counts as English, while any name beginning with es is left
            // alone.
            return string.IsNullOrEmpty(lang) || lang == "en" || lang.StartsWith("es", StringComparison.Ordinal);
        }

        private static bool Lookup(string en, out string translated)
        {
            translated = null;
            Language language = Language.currentLanguage;
            if (language == null)
            {
                return false;
            }
            string token = Prefix + en;
            // Both an empty string and the token echoed back are treated as no entry.
            string t = language.GetLocalizedStringByToken(token);
            if (string.IsNullOrEmpty(t) || t == token)
            {
                return false;
            }
            translated = t;
            return true;
        }

        // What the current language gives for a complete English line; the line itself when it
        // has no translation or the language leaves the panel in English.
        internal static string Translate(string en)
        {
            if (string.IsNullOrEmpty(en))
            {
                return en;
            }
            string lang = Language.currentLanguageName;
            if (Untouched(lang))
            {
                return en;
            }
            // A language switch empties both the cache and the log record, so every line is
            // translated and reported afresh.
            if (lang != cachedLang)
            {
                cachedLang = lang;
                cache.Clear();
                reported.Clear();
            }
            if (cache.TryGetValue(en, out string hit))
            {
                return hit;
            }
            string result = Resolve(en, 0);
            // Lines without a translation are cached as their own English, so a miss is not
            // resolved again until the language changes.
            cache[en] = result;

            // The log branch runs only for the first call per text and language; Known separates a
            // translation equal to the English from a real miss.
            if (Verbose != null && Verbose.Value && reported.Add(en))
            {
                if (result != en)
                {
                    Log.LogInfo("[" + lang + "] swapped: " + Short(en) + " -> " + Short(result));
                }
                else if (Known(en))
                {
                    Log.LogInfo("[" + lang + "] kept (same in this language): " + Short(en));
                }
                else
                {
                    Log.LogInfo("[" + lang + "] no translation: " + Short(en));
                }
            }
            return result;
        }

        private static string Resolve(string en, int depth)
        {
            if (Lookup(en, out string t))
            {
                return t;
            }
            // Direct lookups happen at any depth, but templates are only expanded at depths 0 to
            // 2, which bounds the recursion on pieces that themselves match templates.
            if (depth > 2)
            {
                return en;
            }
            foreach (KeyValuePair<Regex, string> tmpl in templates)
            {
                Match m = tmpl.Key.Match(en);
                if (!m.Success)
                {
                    continue;
                }
                // A line that matches a template with no entry in this language falls through to
                // the next template.
                if (!Lookup(tmpl.Value, out string translated))
                {
                    continue;
                }
                // Each matched piece is resolved on its own and put in place of its placeholder:
                // with "<b>{0}</b>: {1}" and the line "<b>Fire</b>: hot", Fire and hot are each
                // looked up, and a piece without an entry goes in as English. Pieces are not
                // cached.
                for (int i = 0; i < 10; i++)
                {
                    Group g = m.Groups["g" + i];
                    if (g.Success)
                    {
                        translated = translated.Replace("{" + i + "}", Resolve(g.Value, depth + 1));
                    }
                }
                return translated;
            }
            // Neither a token nor a usable template: the English comes back unchanged.
            return en;
        }

        // Whether the text itself or a template matching it has an entry in the current language.
        private static bool Known(string en)
        {
            if (Lookup(en, out string t))
            {
                return true;
            }
            // Unlike Resolve, only asks whether a matching template has an entry and never looks
            // at the pieces.
            foreach (KeyValuePair<Regex, string> tmpl in templates)
            {
                if (tmpl.Key.IsMatch(en) && Lookup(tmpl.Value, out t))
                {
                    return true;
                }
            }
            return false;
        }

        private static string Short(string s)
        {
            s = s.Replace("\n", @"\n");
            // Keeps log lines to at most 100 characters: 97 of the text plus three dots.
            return s.Length <= 100 ? s : s.Substring(0, 97) + "...";
        }

        // ---------------------------------------------------------------------- the patches

        // Book phrases reach the builder through KizunaBook.Pick.
        private static bool PickPrefix(string en, ref string __result)
        {
            if (Untouched(Language.currentLanguageName))
            {
                // Returning true lets the original Pick run; returning false skips it, and the
                // translated line becomes its result.
                return true;
            }
            // Harmony hands over Pick's argument named en, the English phrase this prefix
            // translates.
            __result = Translate(en);
            return false;
        }

        // Text.Now answers with the translation of its English field.
        private static bool NowPrefix(object __instance, ref string __result)
        {
            if (Untouched(Language.currentLanguageName))
            {
                return true;
            }
            // Reads the instance field en of the Text object through Traverse and answers with its
            // translation instead of running the getter.
            __result = Translate(Traverse.Create(__instance).Field("en").GetValue<string>());
            return false;
        }

        /// <summary>
        /// A void prefix never skips the original: it only rewrites the text argument by reference
        /// before Label uses it.
        /// </summary>
        private static void LabelPrefix(ref string text)
        {
            if (text == null || Untouched(Language.currentLanguageName))
            {
                return;
            }
            text = Translate(text);
        }

        // ---------------------------------------------------------------------- self-test

        // Counts the Text objects reachable from the static fields of KizunaMod's types and how
        // many of them the current language translates.
        private static void SelfTest()
        {
            try
            {
                string lang = Language.currentLanguageName;
                if (Untouched(lang))
                {
                    return;
                }
                // Nested type name, with + separating Text from KizunaBook.
                Type textType = AccessTools.TypeByName("KizunaMod.KizunaBook+Text");
                if (textType == null)
                {
                    return;
                }

                // seen keeps a reference from being visited twice, which both stops cycles and
                // counts each Text once.
                var seen = new HashSet<object>();
                var texts = new List<object>();
                foreach (Type t in AccessTools.GetTypesFromAssembly(textType.Assembly))
                {
                    if (t.IsGenericTypeDefinition)
                    {
                        continue;
                    }
                    foreach (FieldInfo f in t.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
                    {
                        // Constants, primitives and strings cannot hold Text objects, so only the
                        // other static fields are read.
                        if (f.IsLiteral || f.FieldType.IsPrimitive || f.FieldType == typeof(string))
                        {
                            continue;
                        }
                        object v;
                        // A static field whose read throws is skipped rather than ending the
                        // check.
                        try { v = f.GetValue(null); } catch { continue; }
                        Collect(v, textType, seen, texts, 0);
                    }
                }
                FieldInfo en = AccessTools.Field(textType, "en");
                int translated = 0, total = 0;
                var untranslated = new List<string>();
                foreach (object tx in texts)
                {
                    string src = (string)en.GetValue(tx);
                    if (string.IsNullOrEmpty(src))
                    {
                        continue;
                    }
                    total++;
                    // A text counts as translated when it changes or when an entry exists that
                    // equals the English; calling Translate here also fills the cache and the
                    // verbose log.
                    if (Translate(src) != src || Known(src))
                    {
                        translated++;
                    }
                    else
                    {
                        untranslated.Add(src);
                    }
                }
                Log.LogInfo("KIZUNA panel check [" + lang + "]: " + translated + "/" + total + " Kizuna texts translated.");
                if (Verbose != null && Verbose.Value)
                {
                    foreach (string s in untranslated)
                    {
                        Log.LogInfo("[" + lang + "] still English: " + Short(s));
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("KIZUNA panel check failed: " + e.Message);
            }
        }

        // Gathers Text objects, descending into collections, KizunaMod types and value tuples.
        private static void Collect(object v, Type textType, HashSet<object> seen, List<object> texts, int depth)
        {
            // The depth limit of 5 bounds the walk through nested collections and objects.
            if (v == null || depth > 5)
            {
                return;
            }
            Type type = v.GetType();
            // Strings return here before the IEnumerable branch, which would otherwise walk them
            // char by char.
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum || type.IsPointer)
            {
                return;
            }
            // Text objects are caught before the Unity and delegate exclusion and are never
            // descended into.
            if (type == textType)
            {
                if (seen.Add(v))
                {
                    texts.Add(v);
                }
                return;
            }
            if (v is UnityEngine.Object || v is Delegate || v is Type)
            {
                return;
            }
            // Only reference types are recorded in seen, since each boxed value is a fresh object
            // that would never repeat anyway.
            if (!type.IsValueType && !seen.Add(v))
            {
                return;
            }
            // Dictionaries are walked by entry so that both keys and values are searched.
            if (v is IDictionary dict)
            {
                foreach (DictionaryEntry e in dict)
                {
                    Collect(e.Key, textType, seen, texts, depth + 1);
                    Collect(e.Value, textType, seen, texts, depth + 1);
                }
                return;
            }
            if (v is IEnumerable enumerable)
            {
                foreach (object item in enumerable)
                {
                    Collect(item, textType, seen, texts, depth + 1);
                }
                return;
            }
            // Other objects are opened only if their type sits in a namespace starting with
            // KizunaMod or is a generic System.ValueTuple, so game and library objects are not
            // crawled.
            bool owned = type.Namespace != null && type.Namespace.StartsWith("KizunaMod", StringComparison.Ordinal);
            bool tuple = type.IsGenericType && type.FullName != null && type.FullName.StartsWith("System.ValueTuple", StringComparison.Ordinal);
            if (!owned && !tuple)
            {
                return;
            }
            foreach (FieldInfo f in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                // Instance fields typed as primitives or strings are skipped, but fields typed as
                // object are still read and checked at run time.
                if (f.FieldType.IsPrimitive || f.FieldType == typeof(string))
                {
                    continue;
                }
                object child;
                try { child = f.GetValue(v); } catch { continue; }
                Collect(child, textType, seen, texts, depth + 1);
            }
        }
    }
}
