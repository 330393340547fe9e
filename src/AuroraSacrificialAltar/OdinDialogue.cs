/*
 * Turns the outcome of a sacrifice into one line of Odin's flavor text. GetDialogue picks one of
 * four fixed pools based on whether a boss trophy was offered and how many trophies there were,
 * then returns a random entry from that pool. Nothing is stored between calls, so the same inputs
 * can give different lines.
 */
namespace AuroraSacrificialAltar
{
    public static class OdinDialogue
    {
        /// <summary>
        /// Pool for fewer than four trophies with no boss. This also covers a count of zero or a
        /// negative count, since no lower bound is checked.
        /// </summary>
        private static readonly string[] SmallLines = new string[]
        {
            "A humble offering... but Odin sees your devotion.",
            "The Allfather accepts your meager tribute.",
            "Even the smallest sacrifice feeds the World Tree.",
            "Your offering is noted, mortal. Bring more next time.",
            "The ravens watched you struggle for these. Odin is... amused.",
            "A trickle of blood upon the altar. It will do... for now.",
            "Odin's one eye turns toward you. You have his attention — barely.",
            "The spirits stir. A modest offering, but not unwelcome.",
            "Better a small gift freely given than a great one taken by force.",
            "The crows will feast. You may yet earn the Allfather's favor."
        };

        /// <summary>
        /// Pool for four to ten trophies without a boss.
        /// </summary>
        private static readonly string[] MediumLines = new string[]
        {
            "A worthy offering! The gods take notice.",
            "Blood and bone upon the altar. Odin is pleased.",
            "The Valkyries sing your name... quietly, but they sing.",
            "Your trophies burn bright. The Allfather nods in approval.",
            "A respectable tribute. You walk the warrior's path well.",
            "The flames leap higher! The gods feast on your sacrifice.",
            "Odin whispers: 'This one knows the old ways.'",
            "The World Tree trembles with the weight of your devotion.",
            "Your enemies' trophies adorn the Allfather's hall. Well done.",
            "The ravens carry word of your deeds to Asgard."
        };

        /// <summary>
        /// Pool for eleven or more trophies without a boss.
        /// </summary>
        private static readonly string[] LargeLines = new string[]
        {
            "A GLORIOUS offering! Odin raises his horn to you!",
            "The altar blazes! The gods themselves pause to watch!",
            "Such slaughter! Such devotion! You honor the old ways, warrior!",
            "Odin speaks: 'This one is worthy of Valhalla's gates.'",
            "The ground shakes with the power of your sacrifice!",
            "The Valkyries descend to witness your devotion!",
            "Even Thor pauses his thunder to hear your offering!",
            "Your name echoes through the nine realms this day!",
            "The World Serpent stirs at the magnitude of your tribute!",
            "Odin's wolves howl in celebration of your sacrifice!"
        };

        /// <summary>
        /// Pool used whenever a boss trophy is present, whatever the trophy count, because the boss
        /// check runs first.
        /// </summary>
        private static readonly string[] BossLines = new string[]
        {
            "A BOSS TROPHY! The Allfather is greatly honored!",
            "You have slain a great evil and offered its essence! MAGNIFICENT!",
            "The gods war over who shall reward you! Such is the power of your offering!",
            "A trophy of legend burns upon the altar! Odin grants you a special boon!",
            "The very foundations of Yggdrasil quake! A boss trophy! GLORY!",
            "Odin rises from Hlidskjalf! 'This warrior has earned my personal attention!'",
            "The Norns reweave your fate! Such an offering changes destiny itself!",
            "Freya weeps golden tears at the beauty of your sacrifice!",
            "The einherjar of Valhalla raise their cups! A champion walks among mortals!",
            "Odin speaks: 'Few mortals dare to sacrifice the heads of gods. You are EXCEPTIONAL.'"
        };

        /// <summary>
        /// Tests run from the highest tier down, so each threshold only needs a lower bound. For
        /// example, 7 trophies without a boss fails the 11 test, passes the 4 test and returns a
        /// Medium line, while 12 trophies with a boss returns a Boss line.
        /// </summary>
        public static string GetDialogue(int trophyCount, bool hasBoss)
        {
            // UnityEngine.Random.Range with int arguments excludes the upper bound, so passing
            // Length yields an index from 0 to Length - 1. Each pool must stay non-empty or the
            // indexing throws.
            if (hasBoss)
                return BossLines[UnityEngine.Random.Range(0, BossLines.Length)];
            if (trophyCount >= 11)
                return LargeLines[UnityEngine.Random.Range(0, LargeLines.Length)];
            if (trophyCount >= 4)
                return MediumLines[UnityEngine.Random.Range(0, MediumLines.Length)];
            return SmallLines[UnityEngine.Random.Range(0, SmallLines.Length)];
        }
    }
}
