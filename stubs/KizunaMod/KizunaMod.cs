// Stand-in for KizunaMod, the mod that builds the KIZUNA panel in English and Spanish itself:
// its book of texts, the three holders' Labels and the panel they build.
using System;
using System.Collections.Generic;
using RoR2;

namespace KizunaMod
{
    public static class KizunaBook
    {
        // The book's texts, held in static fields as the mod holds them.
        public static readonly Text Title = new Text("Bonds of the team", "Lazos del equipo");
        public static readonly Text[] Ranks = { new Text("Friend", "Amigo"), new Text("Rival", "Rival") };
        public static readonly Dictionary<string, Text> Gifts = new Dictionary<string, Text> { ["Naruto"] = new Text("Shadow clones", "Clones de sombra") };
        public static readonly (Text Ready, Text Waiting) States = (new Text("Ready", "Listo"), new Text("Waiting", "Esperando"));

        private static bool Spanish => Language.currentLanguageName.StartsWith("es", StringComparison.Ordinal);

        public static string Pick(string en, string es)
        {
            return Spanish ? es : en;
        }

        public class Text
        {
            private readonly string en;
            private readonly string es;

            public Text(string en, string es)
            {
                this.en = en;
                this.es = es;
            }

            public string Now => Spanish ? es : en;
        }
    }

    // Label shows the text on the panel and answers it.
    public static class KizunaLobby
    {
        public static string Label(int x, int y, string text)
        {
            return text;
        }
    }

    public static class KizunaTeamUpHud
    {
        public static string Label(int x, int y, string text)
        {
            return text;
        }
    }

    public static class KizunaScroll
    {
        public static string Label(int x, int y, string text)
        {
            return text;
        }
    }

    public static class KizunaPanel
    {
        private const string Combined = "<color=#F2A040><b>COMBINED</b></color> <color=#8C8785>· {0} together · to be renewed soon</color>";
        private const string CombinedEs = "<color=#F2A040><b>COMBINADO</b></color> <color=#8C8785>· {0} juntos · se renueva pronto</color>";

        // The panel's lines in order, each shown through a holder's Label.
        public static List<string> Build()
        {
            return new List<string>
            {
                KizunaLobby.Label(0, 0, "KIZUNA LOBBY"),
                KizunaLobby.Label(0, 1, KizunaBook.Title.Now),
                KizunaLobby.Label(0, 2, KizunaBook.Pick(string.Format("<b>{0}</b>: {1}", "Naruto", "Friend"), string.Format("<b>{0}</b>: {1}", "Naruto", "Amigo"))),
                KizunaTeamUpHud.Label(0, 3, KizunaBook.States.Ready.Now),
                KizunaTeamUpHud.Label(0, 4, KizunaBook.Pick(string.Format("{0}'S GIFT", "SAKURA"), string.Format("REGALO DE {0}", "SAKURA"))),
                KizunaTeamUpHud.Label(0, 5, KizunaBook.Pick(string.Format(Combined, "Naruto and Sasuke"), string.Format(CombinedEs, "Naruto y Sasuke"))),
                KizunaScroll.Label(0, 6, "SCROLL"),
                KizunaScroll.Label(0, 7, KizunaBook.Gifts["Naruto"].Now),
                KizunaScroll.Label(0, 8, string.Format("{0} shinobi", 4)),
            };
        }
    }
}
