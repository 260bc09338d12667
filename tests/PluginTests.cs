/*
 * Drives the translation plugin through xUnit tests, starting it once in the lazy started field.
 * That start writes a config turning verbose logging on, marks KizunaMod as loaded and runs Awake
 * with console output captured. Each test then calls Speak, which forces that start, makes a
 * language current and returns whatever the change logged. The test then checks the text that the
 * book, label and panel methods give back. The plugin's state carries over from one test to the
 * next, so tests affect each other only through Chainloader and the current language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using KizunaMod;
using RoR2;
using Xunit;

// The plugin's statics and patches last for the whole run, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torrenix.KizunaPanel.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Keys get the plugin's Prefix through Strings. Sasuke maps to itself so the verbose log
        /// reports it as kept, not swapped.
        /// </summary>
        private static readonly Dictionary<string, string> French = Strings(
            "KIZUNA LOBBY", "SALON", "Bonds of the team", "Les liens", "Friend", "Ami", "Rival", "Rival", "Ready", "Prêt",
            "SCROLL", "PARCHEMIN", "Sasuke", "Sasuke", "<b>{0}</b>: {1}", "<b>{0}</b> : {1}", "{0} shinobi", "{0} shinobis");

        // The plugin started once, as BepInEx and Unity start it, with "Log every swapped text" on.
        private static readonly Lazy<string> started = new Lazy<string>(() =>
        {
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            // ConfigFile splits at the first '=', so this becomes section "Log", key "Log every
            // swapped text", value "true".
            File.WriteAllText(Path.Combine("BepInEx", "config", KizunaPanelPlugin.Guid + ".cfg"), "[Log]\nLog every swapped text = true\n");
            Assembly.Load("KizunaMod");
            // Without this entry, Awake takes the not-installed path and patches nothing.
            Chainloader.PluginInfos[KizunaPanelPlugin.KizunaGuid] = new PluginInfo();
            // The log from this first start is what StartSwapsTheBooksPhrases searches.
            return Capture(Awake);
        });

        private static Dictionary<string, string> Strings(params string[] pairs)
        {
            var strings = new Dictionary<string, string>();
            // Arguments are read two at a time, so an odd count throws on pairs[i + 1].
            for (int i = 0; i < pairs.Length; i += 2)
            {
                // A repeated English key keeps only its last translation.
                strings[KizunaPanelPlugin.Prefix + pairs[i]] = pairs[i + 1];
            }
            return strings;
        }

        private static void Awake()
        {
            // Awake is private, so it is invoked through reflection. The constructor first reads
            // the config written above.
            AccessTools.Method(typeof(KizunaPanelPlugin), "Awake").Invoke(new KizunaPanelPlugin(), null);
        }

        private static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Restoring in finally keeps a throwing action from leaving later output
                // redirected.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // Makes the language current in the started plugin and answers what was logged.
        private static string Speak(string name, Dictionary<string, string> strings)
        {
            _ = started.Value;
            // A null name makes no language current.
            return Capture(() => Language.SetCurrentLanguage(name == null ? null : new Language(name, strings)));
        }

        [Fact]
        public void StartWithoutKizunaModPatchesNothing()
        {
            // Any later Awake in the run then sees KizunaMod as absent, as this test expects.
            Chainloader.PluginInfos.Remove(KizunaPanelPlugin.KizunaGuid);
            string log = Capture(Awake);
            Assert.Equal("[Info   :NarutoCollection - Kizuna panel translations] KizunaMod is not installed: nothing to translate in the KIZUNA panel.\n", log);
        }

        [Fact]
        public void StartSwapsTheBooksPhrases()
        {
            Speak("fr", French);
            Assert.Contains("KIZUNA panel translations ready.", started.Value);
            // Expects the French word even though the second argument gives another.
            Assert.Equal("Ami", KizunaBook.Pick("Friend", "Amigo"));
        }

        [Fact]
        public void TextFieldsComeBackInTheCurrentLanguage()
        {
            Speak("fr", French);
            Assert.Equal("Les liens", KizunaBook.Title.Now);
        }

        [Fact]
        public void LabelsOfAllThreeHoldersShowTheTranslation()
        {
            Speak("fr", French);
            // The same French strings must reach the lobby, team-up HUD and scroll labels.
            Assert.Equal(new[] { "SALON", "Prêt", "PARCHEMIN" }, new[] { KizunaLobby.Label(0, 0, "KIZUNA LOBBY"), KizunaTeamUpHud.Label(0, 0, "Ready"), KizunaScroll.Label(0, 0, "SCROLL") });
        }

        [Fact]
        public void TemplateLinesTranslateTheirPiecesAgain()
        {
            Speak("fr", French);
            // The line matches the template "<b>{0}</b>: {1}". Its piece "Friend" is translated
            // again to "Ami", and it is rebuilt with the French " : " spacing.
            Assert.Equal("<b>Naruto</b> : Ami", KizunaBook.Pick("<b>Naruto</b>: Friend", ""));
        }

        [Theory]
        [InlineData("en", "Bonds of the team")]
        [InlineData("es-419", "Lazos del equipo")]
        [InlineData(null, "Bonds of the team")]
        public void EnglishSpanishAndNoLanguageKeepKizunaModsPanel(string name, string title)
        {
            Speak(name, French);
            // The French strings are handed over, yet these languages must leave KizunaMod's first
            // two panel lines as KizunaMod builds them.
            Assert.Equal(new[] { "KIZUNA LOBBY", title }, KizunaMod.KizunaPanel.Build().Take(2));
        }

        [Fact]
        public void VerboseLogsEachLineOncePerLanguage()
        {
            Speak("fr-BE", French);
            string log = Capture(() =>
            {
                KizunaLobby.Label(0, 0, "SCROLL");
                // A second lookup of the same text must not log again.
                KizunaLobby.Label(0, 0, "SCROLL");
                KizunaLobby.Label(0, 0, "Sasuke");
                KizunaLobby.Label(0, 0, "Nobody");
            });
            // A new language starts a fresh log, so SCROLL is reported once more.
            Speak("fr-CH", French);
            log += Capture(() => KizunaLobby.Label(0, 0, "SCROLL"));
            Assert.Equal(
                new[] { "[fr-BE] swapped: SCROLL -> PARCHEMIN", "[fr-BE] kept (same in this language): Sasuke", "[fr-BE] no translation: Nobody", "[fr-CH] swapped: SCROLL -> PARCHEMIN" },
                log.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Substring(line.IndexOf("] ") + 2)));
        }

        [Fact]
        public void LanguageChangeCountsTheBooksTranslatedTexts()
        {
            string log = Speak("fr-CA", French);
            // The log must report 4 of the book's 6 texts translated and name Shadow clones as
            // still English.
            Assert.Contains("KIZUNA panel check [fr-CA]: 4/6 Kizuna texts translated.", log);
            Assert.Contains("[fr-CA] still English: Shadow clones", log);
        }

        [Fact]
        public void TemplatesPassOverUntranslatedOnesAndStopAtTheirDepth()
        {
            Speak("fr-LU", Strings("{0} shinobi", "{0} shinobis"));
            Assert.Equal("<b>Naruto</b>: 4 shinobis", KizunaBook.Pick("<b>Naruto</b>: 4 shinobi", ""));
            // Of four repeated "shinobi", only the last three become "shinobis", so nested
            // template matching stops at a fixed depth.
            Assert.Equal("x shinobi shinobis shinobis shinobis", KizunaBook.Pick("x shinobi shinobi shinobi shinobi", ""));
        }

        [Fact]
        public void LanguageChangeDropsCachedLines()
        {
            Speak("de", Strings("Friend", "Freund"));
            KizunaBook.Pick("Friend", "");
            Speak("nl", Strings("Friend", "Vriend"));
            // Getting Vriend here, not the cached Freund, shows that the language change cleared
            // the cache.
            Assert.Equal("Vriend", KizunaBook.Pick("Friend", ""));
        }
    }
}
