/*
 * Holds the shared template catalog as static state: message templates grouped by category,
 * substitution words grouped by category, and emote names. Initialize runs once, guarded by
 * _initialized. It fills hardcoded defaults, then either overrides sections from templates.json in
 * the BepInEx config folder or writes the defaults out when that file is missing. The public
 * getters call Initialize lazily. GetServerTemplatesJson returns the file text, or generates the
 * same JSON layout when the file cannot be read. LoadFromServerJson parses that text with a
 * hand-written scanner and replaces only the sections that produced entries. FormatMessage builds
 * display text by putting one word into a template's {0} slot.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace VikingMessages
{
    /// <summary>
    /// Template system for preset messages.
    /// Supports server-side JSON templates that sync to clients.
    /// </summary>
    public static class MessageTemplates
    {
        /// <summary>
        /// Set in Initialize. Before that it is null, and File.Exists(null) returns false, so
        /// ReloadTemplates quietly does nothing.
        /// </summary>
        private static string _configPath;
        /// <summary>
        /// Set only at the end of Initialize; LoadFromServerJson never sets it. If a getter first
        /// runs after server data was loaded, Initialize reloads defaults and the local file over
        /// it. Initialize therefore has to run before LoadFromServerJson for the server data to
        /// last.
        /// </summary>
        private static bool _initialized;

        // JSON structure for deserialization
        [System.Serializable]
        private class TemplateConfig
        {
            /// <summary>
            /// These field names must match the JSON keys exactly. JsonUtility maps by field name,
            /// and the manual parser searches for the same quoted names.
            /// </summary>
            public CategoryData[] Categories;
            public WordCategoryData[] WordCategories;
            /// <summary>
            /// A key missing from the file leaves its array null, which LoadFromFile treats as
            /// "keep the current section".
            /// </summary>
            public string[] Emotes;
        }

        [System.Serializable]
        private class CategoryData
        {
            public string Name;
            public string[] Templates;
        }

        [System.Serializable]
        private class WordCategoryData
        {
            public string Name;
            public string[] Words;
        }

        // Template categories with War3-style messages
        public static Dictionary<string, List<string>> Categories { get; private set; }

        // Word categories for {0} substitution (Warcraft 3 style)
        public static Dictionary<string, List<string>> WordCategories { get; private set; }

        // Available emotes (matching client's emotes)
        public static List<string> AvailableEmotes { get; private set; }

        /// <summary>
        /// Initialize templates - load from config file or use defaults.
        /// </summary>
        public static void Initialize()
        {
            // Repeat calls return immediately, so the file is read at most once here. Later
            // changes need ReloadTemplates.
            if (_initialized) return;

            // Config path in BepInEx config folder
            string configDir = Path.Combine(BepInEx.Paths.ConfigPath, "VikingMessages");
            // Creates the folder on first run so the later write of templates.json has a place to
            // go.
            if (!Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }

            _configPath = Path.Combine(configDir, "templates.json");

            // Load defaults first
            LoadDefaults();

            // Try to load from file (overrides defaults)
            if (File.Exists(_configPath))
            {
                // Defaults are already loaded, so any section the file omits or leaves empty keeps
                // its default contents.
                LoadFromFile();
            }
            else
            {
                // Create default config file
                SaveToFile();
                // The file written here holds exactly the defaults just loaded, so later runs read
                // them back from disk.
                VikingMessagesPlugin.Log?.LogInfo($"Created default template config at: {_configPath}");
            }

            // Set only after loading, so every getter that checks this flag sees a filled catalog.
            _initialized = true;
            VikingMessagesPlugin.Log?.LogInfo($"Templates initialized: {Categories.Count} categories, {WordCategories.Count} word types, {AvailableEmotes.Count} emotes");
        }

        /// <summary>
        /// Reload templates from file (hot-reload support).
        /// </summary>
        public static void ReloadTemplates()
        {
            // If the file was deleted, the current data stays. Defaults are not reapplied, so a
            // section removed from the file keeps its previous contents.
            if (File.Exists(_configPath))
            {
                LoadFromFile();
                VikingMessagesPlugin.Log?.LogInfo("Templates reloaded from config file");
            }
        }

        /// <summary>
        /// Load templates from JSON file.
        /// </summary>
        private static void LoadFromFile()
        {
            try
            {
                string json = File.ReadAllText(_configPath);
                // JsonUtility fills the public fields of the Serializable classes above. Keys it
                // does not know are ignored.
                var config = JsonUtility.FromJson<TemplateConfig>(json);

                // FromJson can return null, for example on empty text. In that case nothing is
                // replaced and only the log line runs.
                if (config != null)
                {
                    // Load Categories
                    if (config.Categories != null && config.Categories.Length > 0)
                    {
                        // A fresh dictionary replaces the old one as a whole, so categories not
                        // listed in the file disappear. Entries with an empty name or no template
                        // array are skipped. A repeated name keeps the last one listed.
                        Categories = new Dictionary<string, List<string>>();
                        foreach (var cat in config.Categories)
                        {
                            if (!string.IsNullOrEmpty(cat.Name) && cat.Templates != null)
                            {
                                Categories[cat.Name] = cat.Templates.ToList();
                            }
                        }
                    }

                    // Load WordCategories
                    if (config.WordCategories != null && config.WordCategories.Length > 0)
                    {
                        // Same rules as for Categories: replaced as a whole, unnamed or null
                        // entries skipped, and the last duplicate name wins.
                        WordCategories = new Dictionary<string, List<string>>();
                        foreach (var wordCat in config.WordCategories)
                        {
                            if (!string.IsNullOrEmpty(wordCat.Name) && wordCat.Words != null)
                            {
                                WordCategories[wordCat.Name] = wordCat.Words.ToList();
                            }
                        }
                    }

                    // Load Emotes
                    if (config.Emotes != null && config.Emotes.Length > 0)
                    {
                        // The emote order in the file defines the indices that GetEmoteName and
                        // GetEmoteIndex use.
                        AvailableEmotes = config.Emotes.ToList();
                    }
                }

                VikingMessagesPlugin.Log?.LogInfo($"Loaded templates from {_configPath}");
            }
            catch (System.Exception ex)
            {
                // Reading or parsing throws before any collection is reassigned, so in those cases
                // the current catalog stays as it was.
                VikingMessagesPlugin.Log?.LogError($"Failed to load templates from file: {ex.Message}");
            }
        }

        /// <summary>
        /// Save current templates to JSON file.
        /// </summary>
        private static void SaveToFile()
        {
            try
            {
                // Manual JSON construction for Unity serializer compatibility
                var sb = new System.Text.StringBuilder();
                // Writes the same layout that LoadFromFile and LoadFromServerJson read. That
                // layout is three top-level arrays: objects with Name plus Templates, objects with
                // Name plus Words, and a plain string array of emotes. Commas go only between
                // elements, by comparing the index with Count - 1. For example, three entries get
                // commas after indices 0 and 1 only.
                sb.AppendLine("{");

                // Categories
                sb.AppendLine("  \"Categories\": [");
                // Copying to a list gives indexable order, so the last category can be detected
                // and written without a trailing comma.
                var categoryList = Categories.ToList();
                for (int i = 0; i < categoryList.Count; i++)
                {
                    var cat = categoryList[i];
                    sb.AppendLine("    {");
                    // Names and values are escaped so quotes, backslashes and line breaks in them
                    // do not break the JSON structure.
                    sb.AppendLine($"      \"Name\": \"{EscapeJson(cat.Key)}\",");
                    sb.AppendLine("      \"Templates\": [");
                    for (int j = 0; j < cat.Value.Count; j++)
                    {
                        string comma = j < cat.Value.Count - 1 ? "," : "";
                        sb.AppendLine($"        \"{EscapeJson(cat.Value[j])}\"{comma}");
                    }
                    sb.AppendLine("      ]");
                    string catComma = i < categoryList.Count - 1 ? "," : "";
                    // The doubled brace in the interpolated string emits a single closing brace.
                    sb.AppendLine($"    }}{catComma}");
                }
                // This comma is always written, because the WordCategories array always follows.
                sb.AppendLine("  ],");

                // WordCategories
                sb.AppendLine("  \"WordCategories\": [");
                var wordCatList = WordCategories.ToList();
                for (int i = 0; i < wordCatList.Count; i++)
                {
                    var wordCat = wordCatList[i];
                    sb.AppendLine("    {");
                    sb.AppendLine($"      \"Name\": \"{EscapeJson(wordCat.Key)}\",");
                    sb.AppendLine("      \"Words\": [");
                    for (int j = 0; j < wordCat.Value.Count; j++)
                    {
                        string comma = j < wordCat.Value.Count - 1 ? "," : "";
                        sb.AppendLine($"        \"{EscapeJson(wordCat.Value[j])}\"{comma}");
                    }
                    sb.AppendLine("      ]");
                    string wordCatComma = i < wordCatList.Count - 1 ? "," : "";
                    sb.AppendLine($"    }}{wordCatComma}");
                }
                // Always followed by the Emotes array, so this comma is always written too.
                sb.AppendLine("  ],");

                // Emotes
                sb.AppendLine("  \"Emotes\": [");
                for (int i = 0; i < AvailableEmotes.Count; i++)
                {
                    string comma = i < AvailableEmotes.Count - 1 ? "," : "";
                    sb.AppendLine($"    \"{EscapeJson(AvailableEmotes[i])}\"{comma}");
                }
                // Emotes is the last member, so its closing bracket takes no comma.
                sb.AppendLine("  ]");

                sb.AppendLine("}");

                // Replaces any existing file entirely.
                File.WriteAllText(_configPath, sb.ToString());
                VikingMessagesPlugin.Log?.LogInfo($"Saved templates to {_configPath}");
            }
            catch (System.Exception ex)
            {
                // A write failure is only logged. The in-memory catalog stays usable either way.
                VikingMessagesPlugin.Log?.LogError($"Failed to save templates to file: {ex.Message}");
            }
        }

        /// <summary>
        /// Escape JSON special characters
        /// </summary>
        private static string EscapeJson(string s)
        {
            // A null or empty value is written as an empty string.
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first, so the backslashes added for quotes and newlines are
            // not doubled again. For example, say "hi" becomes say \"hi\".
            return s.Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\n", "\\n")
                    .Replace("\r", "\\r");
        }

        /// <summary>
        /// Get templates JSON as string (for network sync to clients).
        /// </summary>
        public static string GetServerTemplatesJson()
        {
            // Makes sure _configPath and all three collections are set before the file is read or
            // the fallback is built.
            if (!_initialized) Initialize();

            // Try to read from file first, but fall back to serialization
            try
            {
                // The raw file text is returned as it is, including any hand edits and formatting.
                // The generated JSON below is used only when the file is missing or reading it
                // throws.
                if (File.Exists(_configPath))
                {
                    return File.ReadAllText(_configPath);
                }
            }
            catch (System.Exception ex)
            {
                VikingMessagesPlugin.Log?.LogWarning($"Failed to read server templates file: {ex.Message}");
            }

            // Fallback: serialize current state
            var sb = new System.Text.StringBuilder();
            // Builds the same layout as SaveToFile, so LoadFromServerJson can parse either source.
            sb.AppendLine("{");

            // Categories
            sb.AppendLine("  \"Categories\": [");
            var categoryList = Categories.ToList();
            for (int i = 0; i < categoryList.Count; i++)
            {
                var cat = categoryList[i];
                sb.AppendLine("    {");
                sb.AppendLine($"      \"Name\": \"{EscapeJson(cat.Key)}\",");
                sb.AppendLine("      \"Templates\": [");
                for (int j = 0; j < cat.Value.Count; j++)
                {
                    string comma = j < cat.Value.Count - 1 ? "," : "";
                    sb.AppendLine($"        \"{EscapeJson(cat.Value[j])}\"{comma}");
                }
                sb.AppendLine("      ]");
                string catComma = i < categoryList.Count - 1 ? "," : "";
                sb.AppendLine($"    }}{catComma}");
            }
            // Always followed by WordCategories, so this comma is always written.
            sb.AppendLine("  ],");

            // WordCategories
            sb.AppendLine("  \"WordCategories\": [");
            var wordCatList = WordCategories.ToList();
            for (int i = 0; i < wordCatList.Count; i++)
            {
                var wordCat = wordCatList[i];
                sb.AppendLine("    {");
                sb.AppendLine($"      \"Name\": \"{EscapeJson(wordCat.Key)}\",");
                sb.AppendLine("      \"Words\": [");
                for (int j = 0; j < wordCat.Value.Count; j++)
                {
                    string comma = j < wordCat.Value.Count - 1 ? "," : "";
                    sb.AppendLine($"        \"{EscapeJson(wordCat.Value[j])}\"{comma}");
                }
                sb.AppendLine("      ]");
                string wordCatComma = i < wordCatList.Count - 1 ? "," : "";
                sb.AppendLine($"    }}{wordCatComma}");
            }
            // Always followed by Emotes, so this comma is always written.
            sb.AppendLine("  ],");

            // Emotes
            sb.AppendLine("  \"Emotes\": [");
            for (int i = 0; i < AvailableEmotes.Count; i++)
            {
                string comma = i < AvailableEmotes.Count - 1 ? "," : "";
                sb.AppendLine($"    \"{EscapeJson(AvailableEmotes[i])}\"{comma}");
            }
            sb.AppendLine("  ]");

            sb.AppendLine("}");
            // Emotes is the last member, so its closing bracket above takes no comma and the
            // object closes right after it.
            return sb.ToString();
        }

        /// <summary>
        /// Load templates from server JSON (called by clients on sync).
        /// Parses manually since Unity's JsonUtility has issues with Dictionary-like structures.
        /// </summary>
        public static void LoadFromServerJson(string json)
        {
            // With nothing to parse, the current catalog stays unchanged.
            if (string.IsNullOrEmpty(json))
            {
                VikingMessagesPlugin.Log?.LogWarning("Received empty templates from server");
                return;
            }

            // Logs the size of the received text so an empty or cut-off transfer shows up in the
            // log.
            VikingMessagesPlugin.Log?.LogInfo($"LoadFromServerJson received {json.Length} characters");

            try
            {
                // Parse manually for Dictionary-based structures
                var newCategories = new Dictionary<string, List<string>>();
                // Parsing goes into new collections, so nothing live changes until the apply step
                // below.
                var newWordCategories = new Dictionary<string, List<string>>();
                var newEmotes = new List<string>();

                // Parse Categories section
                int catStart = json.IndexOf("\"Categories\"");
                // The search string includes the opening quote, so it cannot match inside
                // "WordCategories", where the character before Categories is d.
                if (catStart >= 0)
                {
                    int arrayStart = json.IndexOf("[", catStart);
                    // FindMatchingBracket returns -1 when arrayStart is -1, so the single check
                    // below covers both a missing bracket and an unbalanced one.
                    int arrayEnd = FindMatchingBracket(json, arrayStart);
                    if (arrayStart >= 0 && arrayEnd > arrayStart)
                    {
                        // This slice keeps the outer brackets. ParseCategoryArray looks only for
                        // the braces of each object inside it.
                        string catSection = json.Substring(arrayStart, arrayEnd - arrayStart + 1);
                        ParseCategoryArray(catSection, newCategories, "Templates");
                    }
                }

                // Parse WordCategories section
                int wordCatStart = json.IndexOf("\"WordCategories\"");
                if (wordCatStart >= 0)
                {
                    int arrayStart = json.IndexOf("[", wordCatStart);
                    // Same bracket matching as for Categories. A missing or unbalanced
                    // WordCategories array leaves newWordCategories empty.
                    int arrayEnd = FindMatchingBracket(json, arrayStart);
                    if (arrayStart >= 0 && arrayEnd > arrayStart)
                    {
                        string wordSection = json.Substring(arrayStart, arrayEnd - arrayStart + 1);
                        ParseCategoryArray(wordSection, newWordCategories, "Words");
                    }
                }

                // Parse Emotes section
                int emotesStart = json.IndexOf("\"Emotes\"");
                if (emotesStart >= 0)
                {
                    int arrayStart = json.IndexOf("[", emotesStart);
                    // If no matching bracket is found, no emotes are parsed and the current emote
                    // list is kept.
                    int arrayEnd = FindMatchingBracket(json, arrayStart);
                    if (arrayStart >= 0 && arrayEnd > arrayStart)
                    {
                        // This slice drops the brackets, leaving only the list content.
                        string emoteSection = json.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);
                        int pos = 0;
                        // Pairs up quote marks one after another. For example, "wave", "sit"
                        // yields wave and then sit. The text between quotes is taken as raw
                        // characters, with no unescaping.
                        while (pos < emoteSection.Length)
                        {
                            int quoteStart = emoteSection.IndexOf("\"", pos);
                            if (quoteStart < 0) break;
                            int quoteEnd = emoteSection.IndexOf("\"", quoteStart + 1);
                            if (quoteEnd < 0) break;
                            string emote = emoteSection.Substring(quoteStart + 1, quoteEnd - quoteStart - 1);
                            newEmotes.Add(emote);
                            // Parsing resumes after the closing quote, so the comma and spaces
                            // between items are skipped by the next search.
                            pos = quoteEnd + 1;
                        }
                    }
                }

                // Apply parsed data
                if (newCategories.Count > 0)
                {
                    // A section is replaced only when parsing gave at least one entry. A section
                    // the server omits, or sends empty, keeps the client's current data.
                    Categories = newCategories;
                    VikingMessagesPlugin.Log?.LogInfo($"Loaded {Categories.Count} categories from server");
                }
                if (newWordCategories.Count > 0)
                {
                    // A new dictionary, not a merge, so client-only word categories are dropped
                    // whenever the server sends any.
                    WordCategories = newWordCategories;
                    VikingMessagesPlugin.Log?.LogInfo($"Loaded {WordCategories.Count} word categories from server");
                }
                if (newEmotes.Count > 0)
                {
                    // Replacing the list also redefines the indices behind GetEmoteName and
                    // GetEmoteIndex to match the server's order.
                    AvailableEmotes = newEmotes;
                    VikingMessagesPlugin.Log?.LogInfo($"Loaded {AvailableEmotes.Count} emotes from server");
                }

                // Reports the totals after applying, including any sections the server did not
                // replace.
                VikingMessagesPlugin.Log?.LogInfo($"Final server templates: {Categories.Count} categories, {WordCategories.Count} word types, {AvailableEmotes.Count} emotes");
            }
            catch (System.Exception ex)
            {
                VikingMessagesPlugin.Log?.LogError($"Failed to load templates from server: {ex.Message}");
            }
        }

        /// <summary>
        /// Walks the top-level objects in the array slice one by one. Each object's Name comes from
        /// ExtractJsonString, and its items from the array under itemsField ("Templates" or
        /// "Words"). An object without a name, or whose array holds no quoted strings, adds
        /// nothing. A repeated name overwrites the earlier entry.
        /// </summary>
        private static void ParseCategoryArray(string json, Dictionary<string, List<string>> output, string itemsField)
        {
            // Find individual objects {...}
            int searchStart = 0;
            while (searchStart < json.Length)
            {
                int objStart = json.IndexOf("{", searchStart);
                if (objStart < 0) break;

                // Depth counting makes objEnd the object's own closing brace, not the first
                // closing brace inside it.
                int objEnd = FindMatchingBrace(json, objStart);
                if (objEnd < 0) break;

                // Searches below run only inside this object, so one category's fields cannot be
                // read from the next object.
                string obj = json.Substring(objStart, objEnd - objStart + 1);

                // Extract Name
                string name = ExtractJsonString(obj, "Name");
                if (!string.IsNullOrEmpty(name))
                {
                    // Extract items array
                    var items = new List<string>();
                    // Only the quoted field name is matched, so a template whose text happens to
                    // contain the word does not count as the field.
                    int itemsFieldPos = obj.IndexOf($"\"{itemsField}\"");
                    if (itemsFieldPos >= 0)
                    {
                        int itemsArrayStart = obj.IndexOf("[", itemsFieldPos);
                        int itemsArrayEnd = FindMatchingBracket(obj, itemsArrayStart);
                        // A missing array yields an empty item list, and the category is then
                        // skipped.
                        if (itemsArrayStart >= 0 && itemsArrayEnd > itemsArrayStart)
                        {
                            string itemsSection = obj.Substring(itemsArrayStart + 1, itemsArrayEnd - itemsArrayStart - 1);
                            int pos = 0;
                            while (pos < itemsSection.Length)
                            {
                                int quoteStart = itemsSection.IndexOf("\"", pos);
                                if (quoteStart < 0) break;
                                int quoteEnd = itemsSection.IndexOf("\"", quoteStart + 1);
                                if (quoteEnd < 0) break;
                                // As with emotes, each item is the raw text between a pair of
                                // quote marks.
                                string item = itemsSection.Substring(quoteStart + 1, quoteEnd - quoteStart - 1);
                                items.Add(item);
                                pos = quoteEnd + 1;
                            }
                        }
                    }

                    // Categories with no items are left out, so they never replace anything.
                    if (items.Count > 0)
                    {
                        output[name] = items;
                        VikingMessagesPlugin.Log?.LogInfo($"  Parsed '{name}' with {items.Count} items");
                    }
                }

                // Continues scanning after this object. If no more opening braces are found, the
                // loop ends.
                searchStart = objEnd + 1;
            }
        }

        /// <summary>
        /// Returns the index of the ']' that closes the '[' at start, by counting depth. It returns
        /// -1 when start is out of range, does not point at '[', or the brackets never balance.
        /// Every bracket character counts, including ones inside string values.
        /// </summary>
        private static int FindMatchingBracket(string json, int start)
        {
            if (start < 0 || start >= json.Length || json[start] != '[')
                return -1;
            int depth = 1;
            for (int i = start + 1; i < json.Length; i++)
            {
                if (json[i] == '[') depth++;
                else if (json[i] == ']') depth--;
                // Depth returns to zero only at the bracket that pairs with the starting one. For
                // example, [a,[b]] returns the index of its last character.
                if (depth == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// The same depth count as FindMatchingBracket, applied to '{' and '}'.
        /// </summary>
        private static int FindMatchingBrace(string json, int start)
        {
            if (start < 0 || start >= json.Length || json[start] != '{')
                return -1;
            int depth = 1;
            for (int i = start + 1; i < json.Length; i++)
            {
                if (json[i] == '{') depth++;
                else if (json[i] == '}') depth--;
                // Nested objects raise the depth, so only the starting brace's own closing brace
                // ends the scan.
                if (depth == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Finds the first quoted occurrence of the field name, then the first colon after it, then
        /// the next quoted string. For example, "Name": "Battle" gives Battle. Returns null if any
        /// of these steps finds nothing. Escape sequences in the value are not decoded.
        /// </summary>
        private static string ExtractJsonString(string json, string field)
        {
            string search = $"\"{field}\"";
            int start = json.IndexOf(search);
            if (start < 0) return null;
            int colonPos = json.IndexOf(":", start);
            if (colonPos < 0) return null;
            int quoteStart = json.IndexOf("\"", colonPos);
            if (quoteStart < 0) return null;
            int quoteEnd = json.IndexOf("\"", quoteStart + 1);
            if (quoteEnd < 0) return null;
            return json.Substring(quoteStart + 1, quoteEnd - quoteStart - 1);
        }

        /// <summary>
        /// Load hardcoded defaults.
        /// </summary>
        private static void LoadDefaults()
        {
            // Message templates - Warcraft 3 style
            Categories = new Dictionary<string, List<string>>
            {
                // Battle & Danger (Battle, Guidance, Location)
                ["Battle"] = new List<string>
                {
                    "Beware of {0}",
                    "Be wary of {0}",
                    "{0} ahead",
                    "Weak foe ahead",
                    "Strong foe ahead",
                    "Time for {0}",
                    "Prepare for battle",
                    "Ambush ahead!",
                    "Retreat!",
                    "Charge!"
                },
                ["Guidance"] = new List<string>
                {
                    "Try {0}",
                    "Don't give up!",
                    "Keep going",
                    "Turn back",
                    "Hidden path ahead",
                    "Treasure ahead",
                    "Trap ahead!",
                    "Seek {0}",
                    "Shortcut ahead"
                },
                ["Location"] = new List<string>
                {
                    "Boss ahead",
                    "Dungeon ahead",
                    "Village ahead",
                    "Water ahead",
                    "Mountain ahead",
                    "Forest ahead",
                    "Swamp ahead",
                    "Cave ahead",
                    "Shelter here",
                    "Danger zone"
                },

                // Resources & Cooperation
                ["Resources"] = new List<string>
                {
                    "Ore vein nearby",
                    "Rich in {0}",
                    "Mining spot",
                    "Hunting ground",
                    "Good fishing",
                    "Mushrooms ahead",
                    "Food required"
                },

                // Emotion & Team
                ["Emotion"] = new List<string>
                {
                    "Praise Odin!",
                    "Valhalla awaits!",
                    "By Thor's hammer!",
                    "Fear not",
                    "Courage required",
                    "Celebrate!",
                    "Rest here",
                    "Ah, {0}...",
                    "O, {0}!"
                },
                ["Multiplayer"] = new List<string>
                {
                    "Need ally",
                    "Seek friend",
                    "Cooperation required",
                    "Follow me",
                    "Wait here",
                    "Rally point",
                    "Help needed!",
                    "Offering help"
                },

                // Humor & Greetings
                ["Humor"] = new List<string>
                {
                    "Liar ahead",
                    "Message ahead",
                    "Could this be {0}?",
                    "Why is it always {0}?",
                    "Behold, {0}!",
                    "I did it!",
                    "Gorgeous view ahead",
                    "Time for sleep"
                }
            };

            // Word categories for {0} substitution - Warcraft 3 style
            WordCategories = new Dictionary<string, List<string>>
            {
                ["Enemies"] = new List<string>
                {
                    "Greylings", "Necks", "Boars", "Deer", "Greydwarfs", "Greydwarf Brutes", "Greydwarf Shamans", "Trolls",
                    "Skeletons", "Draugr", "Draugr Elites", "Blobs", "Oozers", "Wraiths", "Leeches",
                    "Surtlings", "Wolves", "Drakes", "Fenrings", "Stone Golems", "Ulvs", "Cultists", "Fulings", "Fuling Berserkers", "Fuling Shamans",
                    "Deathsquitos", "Lox", "Growth", "Serpents", "Leviathans",
                    "Seekers", "Seeker Soldiers", "Ticks", "Gjall", "Dvergr", "Dvergr Mages",
                    "Charred", "Charred Archers", "Charred Warriors", "Morgens", "Fallen Valkyries", "Voltures", "Rancid Remains", "Body Piles", "Spawners"
                },
                ["Bosses"] = new List<string>
                {
                    "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader"
                },
                ["Biomes"] = new List<string>
                {
                    "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Ocean",
                    "Mistlands", "Ashlands", "Deep North"
                },
                ["Materials"] = new List<string>
                {
                    "Wood", "Stone", "Copper", "Tin", "Bronze", "Iron", "Silver", "Black Metal",
                    "Leather", "Bone", "Flametal", "Eitr"
                },
                ["Actions"] = new List<string>
                {
                    "attacking", "blocking", "dodging", "jumping", "running", "sneaking",
                    "swimming", "building", "crafting", "mining"
                },
                ["Equipment"] = new List<string>
                {
                    "sword", "axe", "mace", "spear", "bow", "shield", "armor", "pickaxe", "hammer", "torch", "staff", "crossbow"
                },
                ["Concepts"] = new List<string>
                {
                    "death", "victory", "glory", "honor", "courage", "strength",
                    "Valhalla", "Odin", "Thor", "adventure"
                }
            };

            // Default available emotes
            AvailableEmotes = new List<string>
            {
                "wave", "sit", "challenge", "cheer", "nonono", "thumbsup", "point",
                "bow", "cower", "cry", "despair", "flex", "kneel", "laugh", "roar", "shrug"
            };
        }

        /// <summary>
        /// Get emote name by index.
        /// </summary>
        public static string GetEmoteName(int index)
        {
            // Triggers the one-time load if no getter has run yet.
            if (!_initialized) Initialize();

            // An out-of-range index gives "wave", even when the loaded emote list has no entry of
            // that name.
            if (index >= 0 && index < AvailableEmotes.Count)
            {
                return AvailableEmotes[index];
            }

            return "wave"; // Default emote
        }

        /// <summary>
        /// Get emote index by name.
        /// </summary>
        public static int GetEmoteIndex(string emoteName)
        {
            if (!_initialized) Initialize();

            // The name is lowercased before lookup, so list entries must be lowercase to match. An
            // unknown name maps to index 0.
            int index = AvailableEmotes.IndexOf(emoteName.ToLower());
            return index >= 0 ? index : 0; // Default to first emote
        }

        /// <summary>
        /// Format message with word substitution (War3 style).
        /// </summary>
        public static string FormatMessage(string template, string words)
        {
            // A null or empty template shows as "...".
            if (string.IsNullOrEmpty(template)) return "...";

            // War3 style: {0} is replaced with word
            if (template.Contains("{0}") && !string.IsNullOrEmpty(words))
            {
                // For example, "Beware of {0}" with Trolls gives "Beware of Trolls". If a template
                // has {0} but no word is given, it is returned unchanged, placeholder included.
                return string.Format(template, words);
            }

            // No substitution needed
            return template;
        }

        /// <summary>
        /// Get templates from category.
        /// </summary>
        public static List<string> GetTemplatesByCategory(string category)
        {
            // Triggers the one-time load before the lookup.
            if (!_initialized) Initialize();

            // A found list is returned by reference, so changes a caller makes to it change the
            // catalog itself.
            if (Categories.TryGetValue(category, out var templates))
            {
                return templates;
            }

            // An unknown category gives a new empty list, never null.
            return new List<string>();
        }

        /// <summary>
        /// Get words from category for template substitution.
        /// </summary>
        public static List<string> GetWordsByCategory(string category)
        {
            // Triggers the one-time load before the lookup.
            if (!_initialized) Initialize();

            // As with templates, a found word list is returned by reference, and an unknown
            // category gives a new empty list.
            if (WordCategories.TryGetValue(category, out var words))
            {
                return words;
            }

            return new List<string>();
        }

        /// <summary>
        /// Check if template requires word substitution.
        /// </summary>
        public static bool TemplateRequiresWord(string template)
        {
            // A null template counts as not needing a word.
            return template?.Contains("{0}") ?? false;
        }
    }
}
