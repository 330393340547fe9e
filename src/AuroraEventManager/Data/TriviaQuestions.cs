/*
 * Builds and serves a pool of trivia questions, each carrying question text, a category string and
 * an array of answer strings. Initialize fills one static list once, first with the entries
 * written in LoadBuiltInQuestions and then with any entries read from a JSON file in the BepInEx
 * config folder. GetRandomQuestion triggers that loading on first use and then draws with equal
 * odds from the combined list. The file is read by a small hand-written scanner:
 * ParseQuestionsJson cuts out each top-level object of the questions array, and ParseQuestionBlock
 * pulls its fields through ExtractJsonString and ExtractJsonStringArray. Malformed pieces are
 * dropped or logged rather than thrown, and when the file is absent a template is written in its
 * place.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AuroraEventManager.Data
{
    /// <summary>
    /// Static holder whose state lives in the three private fields below; that state is shared by
    /// every caller in the process.
    /// </summary>
    public static class TriviaQuestions
    {
        /// <summary>
        /// Combined pool, with built-in entries first and file entries appended after them in file
        /// order. Only Initialize clears it, and only before loading, so the list is not rebuilt
        /// once the flag is set.
        /// </summary>
        private static List<TriviaQuestion> _questions = new List<TriviaQuestion>();
        /// <summary>
        /// One generator kept for the whole process, so consecutive draws continue one sequence
        /// instead of creating a new Random on every call.
        /// </summary>
        private static System.Random _random = new System.Random();
        /// <summary>
        /// Set only at the end of Initialize, after both loaders have run; it keeps a second call
        /// from loading everything again and doubling the pool.
        /// </summary>
        private static bool _initialized = false;
        
        /// <summary>
        /// Recomputed on each access from BepInEx's config directory, so the existence check, the
        /// read and the template write all target the same file in that folder.
        /// </summary>
        private static string QuestionsFilePath => Path.Combine(BepInEx.Paths.ConfigPath, "AuroraEventManager_TriviaQuestions.json");
        
        /// <summary>
        /// Loads the pool once per process, and the order matters. Built-ins are added first, so
        /// file entries extend the list and never replace them. With 2 valid entries in the file,
        /// the logged total is the built-in count plus 2.
        /// </summary>
        public static void Initialize()
        {
            // Later calls return here, so edits made to the JSON file after the first load are not
            // read while the flag stays set.
            if (_initialized) return;
            
            // Clearing before loading means entries left by an earlier call that threw before
            // setting the flag are discarded rather than added a second time.
            _questions.Clear();

            // Load built-in hardcoded questions
            LoadBuiltInQuestions();

            // Try to load external questions from JSON file
            LoadExternalQuestions();

            // Reached even when the file could not be read, because LoadExternalQuestions logs its
            // own errors and returns normally; the pool then holds only the built-ins.
            _initialized = true;
            // The count covers both sources together.
            UnityEngine.Debug.Log($"[AuroraEventManager] Loaded {_questions.Count} trivia questions");
        }
        
        /// <summary>
        /// Returns one entry chosen with equal odds from the whole pool, or null when the pool is
        /// empty. Entries are not removed when drawn, so the same question can come back on the
        /// next call.
        /// </summary>
        public static TriviaQuestion GetRandomQuestion()
        {
            // Lazy start, so callers do not need to call Initialize themselves first.
            if (!_initialized) Initialize();
            // Random.Next(0) returns 0, and indexing an empty list at 0 would throw, so the empty
            // case is answered with null before the draw.
            if (_questions.Count == 0) return null;
            // Next(n) yields a value from 0 to n - 1; with 3 entries the index is 0, 1 or 2, each
            // with probability one third.
            return _questions[_random.Next(_questions.Count)];
        }
        
        /// <summary>
        /// Reads the optional file and appends its valid entries. Any exception from the existence
        /// check, the read or the append is caught here and logged as a warning, so a broken or
        /// locked file leaves the built-ins in place and Initialize still completes.
        /// </summary>
        private static void LoadExternalQuestions()
        {
            try
            {
                // Existence decides between reading the file and writing a template. A template
                // written on the else branch is not parsed in this call, so its example entries
                // join the pool only on a later load that finds the file.
                if (File.Exists(QuestionsFilePath))
                {
                    string json = File.ReadAllText(QuestionsFilePath);
                    // ParseQuestionsJson catches its own errors and returns what it had already
                    // collected, so a file that breaks partway can still contribute the objects
                    // that come before the break.
                    var externalQuestions = ParseQuestionsJson(json);
                    // An empty result adds nothing and logs nothing here. This happens when there
                    // is no "questions" key, no brackets, or no complete object.
                    if (externalQuestions != null && externalQuestions.Count > 0)
                    {
                        // Entries are appended, not merged: a file question with the same text as
                        // a built-in becomes a second entry and is twice as likely to be drawn.
                        _questions.AddRange(externalQuestions);
                        UnityEngine.Debug.Log($"[AuroraEventManager] Loaded {externalQuestions.Count} questions from JSON");
                    }
                }
                else
                {
                    // Create template file for admin reference
                    CreateTemplateFile();
                }
            }
            catch (System.Exception ex)
            {
                // Only the exception message is logged; the stack trace is not kept.
                UnityEngine.Debug.LogWarning($"[AuroraEventManager] Failed to load external questions: {ex.Message}");
            }
        }

        /// <summary>
        /// Splits the questions array into top-level objects by counting braces and hands each
        /// object's text to ParseQuestionBlock. It follows the layout given in the format comment
        /// below rather than a general JSON grammar. On failure it yields a shorter or empty list
        /// instead of an exception.
        /// </summary>
        private static List<TriviaQuestion> ParseQuestionsJson(string json)
        {
            // Created outside the try, so entries parsed before an exception survive and are
            // returned at the end.
            var result = new List<TriviaQuestion>();

            try
            {
                // Simple JSON parser for our specific format
                // Expected format: {"questions": [{"question": "...", "category": "...", "answers": ["...", "..."]}]}

                int questionsStart = json.IndexOf("\"questions\"");
                // The quoted key is matched as plain text, so its first occurrence anywhere in the
                // input counts.
                if (questionsStart < 0) return result;

                // The array is taken to start at the first '[' after that key.
                int arrayStart = json.IndexOf('[', questionsStart);
                if (arrayStart < 0) return result;

                // The array end is the last ']' in the whole text, not the bracket that matches
                // arrayStart. Inner "answers" arrays close earlier, so taking the last one keeps
                // them inside the slice. In the template, this is the bracket just before the
                // final closing brace.
                int arrayEnd = json.LastIndexOf(']');
                if (arrayEnd < 0) return result;

                // Both brackets are left out: for [{...},{...}] the slice is {...},{...}. If the
                // last ']' came before arrayStart, the negative length makes Substring throw,
                // which the catch below turns into a warning and an empty result.
                string questionsArray = json.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);

                // Depth of open braces within the slice; 0 means the scan is between top-level
                // objects.
                int braceCount = 0;
                // Index where the current top-level object began, or -1 while the scan is outside
                // one.
                int objectStart = -1;

                for (int i = 0; i < questionsArray.Length; i++)
                {
                    char c = questionsArray[i];

                    // Braces are counted wherever they appear, with no tracking of quotes. Commas
                    // and whitespace between objects change no state.
                    if (c == '{')
                    {
                        // Only an opening brace at depth 0 records a start, so nested objects stay
                        // part of their parent's block.
                        if (braceCount == 0) objectStart = i;
                        braceCount++;
                    }
                    else if (c == '}')
                    {
                        // Each closing brace lowers the depth before the check, so the brace that
                        // closes a top-level object brings it back to 0.
                        braceCount--;
                        // Returning to depth 0 ends a top-level object. Trace with the slice
                        // {"q":"a"},{"q":"b"}: braces at 0 and 8 give the first block, and braces
                        // at 10 and 18 give the second.
                        if (braceCount == 0 && objectStart >= 0)
                        {
                            // The length i - objectStart + 1 keeps both braces; for the trace
                            // above, 8 - 0 + 1 = 9 characters.
                            string questionBlock = questionsArray.Substring(objectStart, i - objectStart + 1);
                            // Null means the object lacked usable question text or answers; such
                            // an object is skipped without a log entry.
                            var question = ParseQuestionBlock(questionBlock);
                            if (question != null)
                            {
                                result.Add(question);
                            }
                            // Cleared so that the objectStart >= 0 check only accepts a block
                            // whose opening brace came after the last completed block.
                            objectStart = -1;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The partial list gathered before the exception is still returned below.
                UnityEngine.Debug.LogWarning($"[AuroraEventManager] JSON parse error: {ex.Message}");
            }

            // Holds only the entries ParseQuestionBlock accepted, in their order in the file.
            return result;
        }
        
        /// <summary>
        /// Turns one object's text into a TriviaQuestion, or returns null. Null results when the
        /// question text is missing or empty, when the answers key or its brackets are missing, or
        /// when the array holds no quoted items. Exceptions from the helpers are swallowed and also
        /// give null.
        /// </summary>
        private static TriviaQuestion ParseQuestionBlock(string block)
        {
            try
            {
                // The search key includes both quotes, so "question" cannot match the longer
                // "questions".
                string questionText = ExtractJsonString(block, "question");
                // A missing category falls back to "Custom"; a category that is present is used
                // exactly as written.
                string category = ExtractJsonString(block, "category") ?? "Custom";
                // Answers are kept exactly as they appear in the file, with no case folding here;
                // the built-in lists are written in lowercase.
                string[] answers = ExtractJsonStringArray(block, "answers");

                // All three conditions must hold; an array with zero collected items is rejected
                // the same way as a missing one.
                if (!string.IsNullOrEmpty(questionText) && answers != null && answers.Length > 0)
                {
                    return new TriviaQuestion(questionText, category, answers);
                }
            }
            catch { }

            // Both the rejected case and the swallowed exception end here.
            return null;
        }
        
        /// <summary>
        /// Returns the text between the first pair of double quotes after the colon that follows
        /// the key's first occurrence, or null if any of these markers is missing. Trace: in
        /// {"question": "Who?", "category": "Lore"} with key category, the colon after the key is
        /// found, then the opening and closing quotes around Lore, so Lore is returned. Escape
        /// sequences are not interpreted; the result is the raw characters between the quotes.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            // Quotes are added so that the key matches only as a complete quoted name.
            string searchKey = $"\"{key}\"";
            int keyIndex = json.IndexOf(searchKey);
            if (keyIndex < 0) return null;

            // The search starts at keyIndex, and the first ':' after the key is taken as its
            // separator.
            int colonIndex = json.IndexOf(':', keyIndex);
            if (colonIndex < 0) return null;

            // Starting at colonIndex + 1 lets the search itself skip any whitespace after the
            // colon.
            int startQuote = json.IndexOf('"', colonIndex + 1);
            if (startQuote < 0) return null;

            // The closing quote is the next double quote of any kind; an escaped quote inside the
            // value ends the value at that point.
            int endQuote = json.IndexOf('"', startQuote + 1);
            if (endQuote < 0) return null;

            // The length endQuote - startQuote - 1 leaves out both quotes.
            return json.Substring(startQuote + 1, endQuote - startQuote - 1);
        }
        
        /// <summary>
        /// Returns the quoted items of the first [...] after the key, in order, or null if the key
        /// or either bracket is missing. The closing bracket is the first ']' after the opening
        /// one, so the array content must not contain ']' inside its strings.
        /// </summary>
        private static string[] ExtractJsonStringArray(string json, string key)
        {
            string searchKey = $"\"{key}\"";
            int keyIndex = json.IndexOf(searchKey);
            if (keyIndex < 0) return null;

            // The opening bracket does not need to follow the key directly; the first '[' after it
            // is taken.
            int arrayStart = json.IndexOf('[', keyIndex);
            if (arrayStart < 0) return null;

            // Searching from arrayStart keeps a ']' that appears earlier in the block from being
            // used as the closing bracket.
            int arrayEnd = json.IndexOf(']', arrayStart);
            if (arrayEnd < 0) return null;

            // Trace for ["odin", "allfather"]: the content has quotes at 0, 5, 8 and 18, which
            // gives odin (start 1, length 4) and allfather (start 9, length 9).
            string arrayContent = json.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);

            var items = new List<string>();
            // Flipped at every double quote. Text outside quotes, such as commas, spaces or bare
            // numbers, is never collected.
            bool inString = false;
            int stringStart = -1;

            for (int i = 0; i < arrayContent.Length; i++)
            {
                char c = arrayContent[i];
                // Any double quote flips the state; a backslash before it is not treated
                // specially.
                if (c == '"')
                {
                    // An opening quote starts a new item.
                    if (!inString)
                    {
                        inString = true;
                        // The item's text begins just past the opening quote.
                        stringStart = i + 1;
                    }
                    else
                    {
                        // A closing quote ends the item and returns the scan to the area between
                        // items.
                        inString = false;
                        // stringStart is set each time inString becomes true, so this check holds
                        // for every closing quote reached.
                        if (stringStart >= 0)
                        {
                            // The length i - stringStart leaves out the closing quote. An opening
                            // quote with no partner before ']' leaves its text out of the result.
                            items.Add(arrayContent.Substring(stringStart, i - stringStart));
                        }
                    }
                }
            }

            // An empty pair of brackets gives an empty array rather than null; ParseQuestionBlock
            // treats both as having no answers.
            return items.ToArray();
        }
        
        /// <summary>
        /// Writes a starter file with two example entries in the layout that ParseQuestionsJson and
        /// ParseQuestionBlock read: a "questions" key, an array of objects, and "question",
        /// "category" and "answers" fields. Write failures, such as a read-only config folder, are
        /// logged and not rethrown, so LoadExternalQuestions continues normally.
        /// </summary>
        private static void CreateTemplateFile()
        {
            try
            {
                // The newlines and indentation are for hand editing; the scanners only look at
                // quotes, colons, braces and brackets, so whitespace between them does not matter.
                string template = "{\n    \"questions\": [\n        {\n            \"question\": \"Example: What is the name of your server?\",\n            \"category\": \"Aurora\",\n            \"answers\": [\"aurora\", \"aurora server\"]\n        },\n        {\n            \"question\": \"Example: Who is the server admin?\",\n            \"category\": \"Aurora\",\n            \"answers\": [\"calvoria\"]\n        }\n    ]\n}";
                // WriteAllText creates the file or overwrites it; this method only runs when the
                // existence check a moment earlier found no file.
                File.WriteAllText(QuestionsFilePath, template);
                UnityEngine.Debug.Log($"[AuroraEventManager] Created template questions file at {QuestionsFilePath}");
            }
            catch (System.Exception ex)
            {
                // Only the message is logged, and Initialize still completes with the built-in
                // entries.
                UnityEngine.Debug.LogWarning($"[AuroraEventManager] Could not create template file: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Adds the fixed entries in source order, each with a category string and an answer array
        /// that holds several forms of one answer, such as spellings with and without diacritics.
        /// Categories are plain strings reused across entries and are not checked against any list.
        /// Draws are uniform over all entries, so the order here only affects indices, not odds.
        /// </summary>
        private static void LoadBuiltInQuestions()
        {
            // Answer arrays are lowercase and may list both word and digit forms, as the later
            // entry that lists both nine and 9 does.
            _questions.Add(new TriviaQuestion("When was Aurora first launched?", "Aurora", new[]{"september 6", "sept 6", "sep 6", "6 september", "6 sept", "6 sep", "september sixth"}));
        _questions.Add(new TriviaQuestion("Who is the king of the Norse gods?", "Norse Mythology", new[]{"odin", "allfather"}));
        _questions.Add(new TriviaQuestion("What is the name of Thor's hammer?", "Norse Mythology", new[]{"mjolnir", "mjölnir"}));
        _questions.Add(new TriviaQuestion("What is the name of the world tree in Norse mythology?", "Norse Mythology", new[]{"yggdrasil"}));
        _questions.Add(new TriviaQuestion("Who is the trickster god in Norse mythology?", "Norse Mythology", new[]{"loki"}));
        _questions.Add(new TriviaQuestion("What is the name of Odin's eight-legged horse?", "Norse Mythology", new[]{"sleipnir"}));
        _questions.Add(new TriviaQuestion("What is the hall where fallen warriors go?", "Norse Mythology", new[]{"valhalla", "valhöll"}));
        _questions.Add(new TriviaQuestion("What are the female spirits who choose the slain called?", "Norse Mythology", new[]{"valkyrie", "valkyries", "valkyria"}));
        _questions.Add(new TriviaQuestion("What is the name of the rainbow bridge connecting Midgard to Asgard?", "Norse Mythology", new[]{"bifrost", "bifröst"}));
        _questions.Add(new TriviaQuestion("Who is the goddess of love and beauty?", "Norse Mythology", new[]{"freya", "dratania"}));
        _questions.Add(new TriviaQuestion("What is the apocalyptic battle at the end of the world called?", "Norse Mythology", new[]{"ragnarok", "ragnarök"}));
        _questions.Add(new TriviaQuestion("What are the two ravens that fly over the world for Odin?", "Norse Mythology", new[]{"huginn and muninn", "huginn muninn", "hugin and munin", "hugin munin"}));
        _questions.Add(new TriviaQuestion("What is the realm of the dead ruled by Hel?", "Norse Mythology", new[]{"helheim", "hel"}));
        _questions.Add(new TriviaQuestion("Who is the god of thunder?", "Norse Mythology", new[]{"thor"}));
        _questions.Add(new TriviaQuestion("What is the realm of the frost giants?", "Norse Mythology", new[]{"jotunheim", "jötunheimr"}));
        _questions.Add(new TriviaQuestion("Who sacrificed his hand to bind Fenrir?", "Norse Mythology", new[]{"tyr", "týr"}));
        _questions.Add(new TriviaQuestion("What creature guards the entrance to Helheim?", "Norse Mythology", new[]{"garm", "garmr"}));
        _questions.Add(new TriviaQuestion("What giant wolf will swallow Odin during Ragnarok?", "Norse Mythology", new[]{"fenrir", "fenris"}));
        _questions.Add(new TriviaQuestion("What is the name of the world serpent?", "Norse Mythology", new[]{"jormungandr", "jörmungandr", "midgard serpent"}));
        _questions.Add(new TriviaQuestion("Who is the blind god who killed Baldr?", "Norse Mythology", new[]{"hodr", "höðr", "hod"}));
        _questions.Add(new TriviaQuestion("What is the realm of fire in Norse mythology?", "Norse Mythology", new[]{"muspelheim", "múspellsheimr"}));
        _questions.Add(new TriviaQuestion("What is the name of Odin's spear?", "Norse Mythology", new[]{"gungnir"}));
        _questions.Add(new TriviaQuestion("Who is the watchman of the gods at Bifrost?", "Norse Mythology", new[]{"heimdall", "heimdallr"}));
        _questions.Add(new TriviaQuestion("What are Odin's two wolves called?", "Norse Mythology", new[]{"geri and freki", "geri freki"}));
        _questions.Add(new TriviaQuestion("What is the primordial realm of ice?", "Norse Mythology", new[]{"niflheim"}));
        _questions.Add(new TriviaQuestion("Who is the goddess of the underworld?", "Norse Mythology", new[]{"hel", "hela"}));
        _questions.Add(new TriviaQuestion("What did Odin sacrifice to gain wisdom?", "Norse Mythology", new[]{"his eye", "eye", "an eye"}));
        _questions.Add(new TriviaQuestion("What tree did Odin hang himself on to learn the runes?", "Norse Mythology", new[]{"yggdrasil"}));
        _questions.Add(new TriviaQuestion("Who is the god of poetry and eloquence?", "Norse Mythology", new[]{"bragi"}));
        _questions.Add(new TriviaQuestion("What is the ship made from dead men's fingernails?", "Norse Mythology", new[]{"naglfar"}));
        _questions.Add(new TriviaQuestion("Who is Freya's brother?", "Norse Mythology", new[]{"freyr", "frey"}));
        _questions.Add(new TriviaQuestion("What is the name of Thor's belt of strength?", "Norse Mythology", new[]{"megingjord", "megingjörð"}));
        _questions.Add(new TriviaQuestion("How many realms are there in Norse mythology?", "Norse Mythology", new[]{"nine", "9"}));
        _questions.Add(new TriviaQuestion("What dragon gnaws at the roots of Yggdrasil?", "Norse Mythology", new[]{"nidhogg", "níðhöggr"}));
        _questions.Add(new TriviaQuestion("What is the mead of poetry called?", "Norse Mythology", new[]{"mead of poetry", "mead of suttungr", "kvasir"}));
        _questions.Add(new TriviaQuestion("Who was the first being in Norse mythology?", "Norse Mythology", new[]{"ymir"}));
        _questions.Add(new TriviaQuestion("What cow nourished Ymir?", "Norse Mythology", new[]{"audhumla", "auðumbla"}));
        // Multi-part answers are listed in several word orders, because each array item is one
        // complete form of the answer.
        _questions.Add(new TriviaQuestion("Who are the three Norns?", "Norse Mythology", new[]{"urd skuld verdandi", "urd verdandi skuld", "urd verdandi and skuld", "urd skuld and verdandi", "past present future", "past present and future"}));
        _questions.Add(new TriviaQuestion("What is the realm of the elves?", "Norse Mythology", new[]{"alfheim", "álfheimr"}));
        _questions.Add(new TriviaQuestion("What is the realm of the dwarves?", "Norse Mythology", new[]{"svartalfheim", "nidavellir"}));
        _questions.Add(new TriviaQuestion("Who is Thor's wife?", "Norse Mythology", new[]{"sif"}));
        _questions.Add(new TriviaQuestion("What weapon does Freyr own that fights by itself?", "Norse Mythology", new[]{"sumarbrander", "sword", "magic sword"}));
        _questions.Add(new TriviaQuestion("What is the name of the ship that can be folded and put in a pocket?", "Norse Mythology", new[]{"skidbladnir", "skíðblaðnir"}));
        _questions.Add(new TriviaQuestion("Who will kill Thor during Ragnarok?", "Norse Mythology", new[]{"jormungandr", "world serpent", "midgard serpent"}));
        _questions.Add(new TriviaQuestion("What golden boar does Freyr ride?", "Norse Mythology", new[]{"gullinbursti"}));
        _questions.Add(new TriviaQuestion("Who is the father of Loki?", "Norse Mythology", new[]{"farbauti", "fárbauti"}));
        _questions.Add(new TriviaQuestion("Who is the mother of Loki?", "Norse Mythology", new[]{"laufey"}));
        _questions.Add(new TriviaQuestion("What is Baldr known for?", "Norse Mythology", new[]{"beauty", "light", "purity", "most beautiful god"}));
        _questions.Add(new TriviaQuestion("What killed Baldr?", "Norse Mythology", new[]{"mistletoe", "arrow of mistletoe"}));
        _questions.Add(new TriviaQuestion("Who is the mother of Thor?", "Norse Mythology", new[]{"jord", "jörð", "earth"}));
        _questions.Add(new TriviaQuestion("What is the name of Freya's necklace?", "Norse Mythology", new[]{"brisingamen", "brísingamen"}));
        // Several phrasings of the same answer appear as separate items, here with both digit and
        // word forms and both day and night wording.
        _questions.Add(new TriviaQuestion("How long did Odin hang on Yggdrasil?", "Norse Mythology", new[]{"nine days", "9 days", "nine nights", "9 nights"}));
        _questions.Add(new TriviaQuestion("What is the name of Heimdall's horn?", "Norse Mythology", new[]{"gjallarhorn", "gjallarhorn"}));
        _questions.Add(new TriviaQuestion("Who will survive Ragnarok and repopulate the world?", "Norse Mythology", new[]{"lif and lifthrasir", "lif lifthrasir"}));
        _questions.Add(new TriviaQuestion("What are the dwarves who made Thor's hammer called?", "Norse Mythology", new[]{"brokk and sindri", "brokk sindri", "brokkr sindri"}));
        _questions.Add(new TriviaQuestion("What chains bind Fenrir?", "Norse Mythology", new[]{"gleipnir"}));
        _questions.Add(new TriviaQuestion("Who guards the golden apples of immortality?", "Norse Mythology", new[]{"idunn", "idun", "iðunn"}));
        _questions.Add(new TriviaQuestion("What well does Odin drink from to gain wisdom?", "Norse Mythology", new[]{"mimir's well", "mimisbrunnr", "well of wisdom"}));
        _questions.Add(new TriviaQuestion("Who is the god of skiing and archery?", "Norse Mythology", new[]{"ullr", "ull"}));
        _questions.Add(new TriviaQuestion("What day of the week is named after Thor?", "Norse Mythology", new[]{"thursday"}));
        _questions.Add(new TriviaQuestion("What are Thor's two goats called?", "Norse Mythology", new[]{"tanngrisnir and tanngnjostr", "tanngrisnir tanngnjostr", "tooth gnasher tooth grinder"}));
        _questions.Add(new TriviaQuestion("What fire giant will destroy the world during Ragnarok?", "Norse Mythology", new[]{"surtr", "surt"}));
        _questions.Add(new TriviaQuestion("Who is the goddess of marriage?", "Norse Mythology", new[]{"frigg", "frigga"}));
        _questions.Add(new TriviaQuestion("What sea god is also associated with brewing?", "Norse Mythology", new[]{"aegir", "ægir"}));
        _questions.Add(new TriviaQuestion("Who is Aegir's wife?", "Norse Mythology", new[]{"ran", "rán"}));
        _questions.Add(new TriviaQuestion("What squirrel runs up and down Yggdrasil?", "Norse Mythology", new[]{"ratatoskr", "ratatosk"}));
        _questions.Add(new TriviaQuestion("What hall is for those who died of sickness or old age?", "Norse Mythology", new[]{"helheim", "hel's hall"}));
        _questions.Add(new TriviaQuestion("Who rules Vanaheim?", "Norse Mythology", new[]{"njord", "njörðr", "vanir"}));
        // Entries from here on use another category string; the category is stored per entry, and
        // nothing in this class groups or filters by it.
        _questions.Add(new TriviaQuestion("What does the word 'Viking' mean?", "Vikings", new[]{"pirate", "raider", "one who comes from the fjords"}));
        _questions.Add(new TriviaQuestion("What period is known as the Viking Age?", "Vikings", new[]{"793 to 1066", "8th to 11th century", "793-1066"}));
        _questions.Add(new TriviaQuestion("What monastery was raided in 793 AD marking the start of the Viking Age?", "Vikings", new[]{"lindisfarne"}));
        _questions.Add(new TriviaQuestion("What type of ships did Vikings use for raiding?", "Vikings", new[]{"longship", "longships", "drakkar"}));
        _questions.Add(new TriviaQuestion("What Viking discovered America?", "Vikings", new[]{"leif erikson", "leif eriksson", "leif ericson"}));
        _questions.Add(new TriviaQuestion("What was the Viking name for America?", "Vikings", new[]{"vinland"}));
        _questions.Add(new TriviaQuestion("What is a Viking funeral where the body is burned on a ship?", "Vikings", new[]{"ship burial", "boat burial", "cremation"}));
        _questions.Add(new TriviaQuestion("What material did Vikings use for their shields?", "Vikings", new[]{"wood", "wooden", "linden wood"}));
        _questions.Add(new TriviaQuestion("What Viking kingdom was in England?", "Vikings", new[]{"danelaw"}));
        _questions.Add(new TriviaQuestion("What city was founded by Vikings in Ireland?", "Vikings", new[]{"dublin"}));
        _questions.Add(new TriviaQuestion("What alphabet did Vikings use for writing?", "Vikings", new[]{"runes", "elder futhark", "futhark"}));
        _questions.Add(new TriviaQuestion("What was a Viking warrior who fought in a trance-like fury called?", "Vikings", new[]{"berserker"}));
        _questions.Add(new TriviaQuestion("What was the Viking parliament called?", "Vikings", new[]{"thing", "althing"}));
        _questions.Add(new TriviaQuestion("What French region was given to Vikings and named after them?", "Vikings", new[]{"normandy"}));
        _questions.Add(new TriviaQuestion("What Viking leader besieged Paris in 845?", "Vikings", new[]{"ragnar lothbrok", "ragnar"}));
        _questions.Add(new TriviaQuestion("What country did most Vikings come from?", "Vikings", new[]{"scandinavia", "norway", "denmark", "sweden"}));
        _questions.Add(new TriviaQuestion("What is a skald?", "Vikings", new[]{"poet", "viking poet", "bard"}));
        _questions.Add(new TriviaQuestion("What is mead made from?", "Vikings", new[]{"honey", "fermented honey"}));
        _questions.Add(new TriviaQuestion("What island did Vikings colonize in the North Atlantic?", "Vikings", new[]{"iceland", "greenland"}));
        _questions.Add(new TriviaQuestion("Who founded the first Viking settlement in Greenland?", "Vikings", new[]{"erik the red", "eric the red"}));
        _questions.Add(new TriviaQuestion("What battle in 1066 ended the Viking Age in England?", "Vikings", new[]{"battle of stamford bridge", "stamford bridge"}));
        _questions.Add(new TriviaQuestion("What did Vikings call their merchant ships?", "Vikings", new[]{"knarr", "knorr"}));
        _questions.Add(new TriviaQuestion("What iron implement helped Vikings cook over fires?", "Vikings", new[]{"cauldron", "pot", "kettle"}));
        _questions.Add(new TriviaQuestion("What protection did Viking warriors wear on their heads?", "Vikings", new[]{"helmet", "iron helmet", "spangenhelm"}));
        _questions.Add(new TriviaQuestion("Did Viking helmets have horns?", "Vikings", new[]{"no", "false", "never"}));
        _questions.Add(new TriviaQuestion("What was the primary weapon of Vikings?", "Vikings", new[]{"axe", "sword", "spear"}));
        _questions.Add(new TriviaQuestion("What type of armor did wealthy Vikings wear?", "Vikings", new[]{"chainmail", "mail", "chain mail"}));
        _questions.Add(new TriviaQuestion("What was a Viking village called?", "Vikings", new[]{"settlement", "farm", "farmstead"}));
        _questions.Add(new TriviaQuestion("What did Vikings use to navigate at sea?", "Vikings", new[]{"sun compass", "stars", "sunstone"}));
        _questions.Add(new TriviaQuestion("What is a Viking hall called?", "Vikings", new[]{"longhouse", "mead hall"}));
        _questions.Add(new TriviaQuestion("What famous Viking was king of England?", "Vikings", new[]{"canute", "cnut", "knut"}));
        _questions.Add(new TriviaQuestion("What were Viking elite warriors who served kings called?", "Vikings", new[]{"housecarl", "housecarls", "huskarl"}));
        _questions.Add(new TriviaQuestion("What river did Vikings use to raid deep into Russia?", "Vikings", new[]{"volga", "dnieper"}));
        _questions.Add(new TriviaQuestion("What was the capital of the Viking world in Denmark?", "Vikings", new[]{"hedeby", "haithabu"}));
        _questions.Add(new TriviaQuestion("What Vikings founded the Rus state?", "Vikings", new[]{"varangians", "rus"}));
        _questions.Add(new TriviaQuestion("What was a thrall in Viking society?", "Vikings", new[]{"slave", "servant"}));
        _questions.Add(new TriviaQuestion("What class were free Viking farmers?", "Vikings", new[]{"karls", "karl", "free men"}));
        _questions.Add(new TriviaQuestion("What was the Viking noble class called?", "Vikings", new[]{"jarls", "jarl", "earls"}));
        // A further category begins here. It is stored the same way, with no count or limit per
        // category.
        _questions.Add(new TriviaQuestion("What is the first boss in Valheim?", "Valheim", new[]{"eikthyr"}));
        _questions.Add(new TriviaQuestion("What do you sacrifice to summon Eikthyr?", "Valheim", new[]{"deer trophies", "deer trophy", "2 deer trophies"}));
        _questions.Add(new TriviaQuestion("What biome do you start in?", "Valheim", new[]{"meadows"}));
        _questions.Add(new TriviaQuestion("What tool do you need to cut down trees?", "Valheim", new[]{"axe"}));
        _questions.Add(new TriviaQuestion("What is the second boss in Valheim?", "Valheim", new[]{"the elder", "elder"}));
        _questions.Add(new TriviaQuestion("What do you sacrifice to summon The Elder?", "Valheim", new[]{"ancient seeds", "ancient seed", "3 ancient seeds"}));
        _questions.Add(new TriviaQuestion("What biome contains The Elder?", "Valheim", new[]{"black forest"}));
        _questions.Add(new TriviaQuestion("What is the third boss in Valheim?", "Valheim", new[]{"bonemass"}));
        _questions.Add(new TriviaQuestion("What biome contains Bonemass?", "Valheim", new[]{"swamp"}));
        _questions.Add(new TriviaQuestion("What do you sacrifice to summon Bonemass?", "Valheim", new[]{"withered bones", "withered bone", "10 withered bones"}));
        _questions.Add(new TriviaQuestion("What is the fourth boss in Valheim?", "Valheim", new[]{"moder"}));
        _questions.Add(new TriviaQuestion("What biome contains Moder?", "Valheim", new[]{"mountain", "mountains"}));
        _questions.Add(new TriviaQuestion("What do you sacrifice to summon Moder?", "Valheim", new[]{"dragon eggs", "dragon egg", "3 dragon eggs"}));
        _questions.Add(new TriviaQuestion("What is the fifth boss in Valheim?", "Valheim", new[]{"yagluth"}));
        _questions.Add(new TriviaQuestion("What biome contains Yagluth?", "Valheim", new[]{"plains"}));
        _questions.Add(new TriviaQuestion("What do you sacrifice to summon Yagluth?", "Valheim", new[]{"fuling totems", "fuling totem", "5 fuling totems"}));
        _questions.Add(new TriviaQuestion("What is the sixth boss in Valheim?", "Valheim", new[]{"the queen", "queen", "seeker queen"}));
        _questions.Add(new TriviaQuestion("What biome contains The Queen?", "Valheim", new[]{"mistlands"}));
        _questions.Add(new TriviaQuestion("What item unlocks the sealed door to The Queen's lair?", "Valheim", new[]{"sealbreaker", "seal breaker"}));
        _questions.Add(new TriviaQuestion("What is the seventh boss in Valheim, lord of the Ashlands?", "Valheim", new[]{"fader", "the fader"}));
        _questions.Add(new TriviaQuestion("What biome contains Fader?", "Valheim", new[]{"ashlands"}));
        _questions.Add(new TriviaQuestion("What metal do you get from the Ashlands?", "Valheim", new[]{"flametal"}));
        _questions.Add(new TriviaQuestion("What color is the ground in the Ashlands?", "Valheim", new[]{"black", "dark", "ash gray", "grey"}));
        _questions.Add(new TriviaQuestion("What raven gives you hints in Valheim?", "Valheim", new[]{"hugin"}));
        _questions.Add(new TriviaQuestion("What buff do you get from sleeping or relaxing by a fire?", "Valheim", new[]{"rested"}));
        _questions.Add(new TriviaQuestion("What structure protects you from the rain?", "Valheim", new[]{"roof", "shelter", "house"}));
        _questions.Add(new TriviaQuestion("What do you need to mine copper?", "Valheim", new[]{"antler pickaxe", "pickaxe"}));
        _questions.Add(new TriviaQuestion("What drops the hard antler for the pickaxe?", "Valheim", new[]{"eikthyr"}));
        _questions.Add(new TriviaQuestion("What metal is made from copper and tin?", "Valheim", new[]{"bronze"}));
        _questions.Add(new TriviaQuestion("Where do you find iron in Valheim?", "Valheim", new[]{"swamp", "sunken crypts", "muddy scrap piles"}));
        _questions.Add(new TriviaQuestion("What key opens Sunken Crypts?", "Valheim", new[]{"swamp key"}));
        _questions.Add(new TriviaQuestion("Which boss drops the Swamp Key?", "Valheim", new[]{"the elder", "elder"}));
        _questions.Add(new TriviaQuestion("What do trolls drop?", "Valheim", new[]{"troll hide", "troll leather", "coins"}));
        _questions.Add(new TriviaQuestion("What bow is crafted with silver in the Mountains?", "Valheim", new[]{"draugr fang"}));
        _questions.Add(new TriviaQuestion("What creature lives in burial chambers?", "Valheim", new[]{"skeleton", "skeletons", "ghost"}));
        _questions.Add(new TriviaQuestion("What hostile creature flies in the Mountains?", "Valheim", new[]{"drake", "drakes"}));
        _questions.Add(new TriviaQuestion("What do drakes drop?", "Valheim", new[]{"freeze gland", "freeze glands"}));
        _questions.Add(new TriviaQuestion("What animal can be tamed in the Meadows?", "Valheim", new[]{"boar"}));
        _questions.Add(new TriviaQuestion("What animal can be tamed in the Mountains?", "Valheim", new[]{"wolf", "wolves"}));
        _questions.Add(new TriviaQuestion("What animal can be tamed in the Plains?", "Valheim", new[]{"lox"}));
        _questions.Add(new TriviaQuestion("What do you feed boars to tame them?", "Valheim", new[]{"mushrooms", "berries", "carrots", "turnips", "vegetables"}));
        _questions.Add(new TriviaQuestion("What do you feed wolves to tame them?", "Valheim", new[]{"raw meat", "meat"}));
        _questions.Add(new TriviaQuestion("What do you feed lox to tame them?", "Valheim", new[]{"barley", "cloudberries", "cloudberry"}));
        _questions.Add(new TriviaQuestion("What dangerous insect lives in the Plains?", "Valheim", new[]{"deathsquito"}));
        _questions.Add(new TriviaQuestion("What humanoid creature lives in the Plains?", "Valheim", new[]{"fuling", "goblin"}));
        _questions.Add(new TriviaQuestion("What portal material do you need?", "Valheim", new[]{"surtling core", "surtling cores", "fine wood", "greydwarf eye"}));
        _questions.Add(new TriviaQuestion("Where do you find surtling cores?", "Valheim", new[]{"burial chambers", "swamp", "surtlings"}));
        _questions.Add(new TriviaQuestion("What cannot go through portals?", "Valheim", new[]{"metal", "ore", "metals", "ores"}));
        _questions.Add(new TriviaQuestion("What workstation lets you craft armor?", "Valheim", new[]{"workbench", "forge"}));
        _questions.Add(new TriviaQuestion("What do you need for a forge?", "Valheim", new[]{"copper", "stone", "coal", "wood", "surtling core"}));
        _questions.Add(new TriviaQuestion("What station is needed for black metal?", "Valheim", new[]{"blast furnace"}));
        _questions.Add(new TriviaQuestion("What station is needed for spinning?", "Valheim", new[]{"spinning wheel"}));
        _questions.Add(new TriviaQuestion("What crop grows only in the Plains?", "Valheim", new[]{"barley", "flax"}));
        _questions.Add(new TriviaQuestion("What do you make flour from?", "Valheim", new[]{"barley"}));
        _questions.Add(new TriviaQuestion("What do you make linen from?", "Valheim", new[]{"flax"}));
        _questions.Add(new TriviaQuestion("What potion resists frost damage?", "Valheim", new[]{"frost resistance mead", "frost mead"}));
        _questions.Add(new TriviaQuestion("What potion resists fire damage?", "Valheim", new[]{"fire resistance barley wine", "fire resist"}));
        _questions.Add(new TriviaQuestion("What potion resists poison damage?", "Valheim", new[]{"poison resistance mead", "poison mead"}));
        _questions.Add(new TriviaQuestion("What do you need to survive in the Mountains without freezing?", "Valheim", new[]{"frost resistance", "wolf armor", "lox cape", "frost mead"}));
        _questions.Add(new TriviaQuestion("What cape protects against freezing?", "Valheim", new[]{"wolf cape", "lox cape", "wolf fur cape"}));
        _questions.Add(new TriviaQuestion("What boss power gives you extra stamina?", "Valheim", new[]{"eikthyr", "eikthyr power"}));
        _questions.Add(new TriviaQuestion("What boss power lets you mine faster?", "Valheim", new[]{"the elder", "elder power"}));
        _questions.Add(new TriviaQuestion("What boss power gives you physical resistance?", "Valheim", new[]{"bonemass", "bonemass power"}));
        _questions.Add(new TriviaQuestion("What boss power gives you a tailwind while sailing?", "Valheim", new[]{"moder", "moder power"}));
        _questions.Add(new TriviaQuestion("What boss power grants resistance to fire, frost and lightning?", "Valheim", new[]{"yagluth", "yagluth power"}));
        _questions.Add(new TriviaQuestion("What is the fastest ship in Valheim?", "Valheim", new[]{"drakkar", "longship"}));
        _questions.Add(new TriviaQuestion("What is the smallest ship in Valheim?", "Valheim", new[]{"raft"}));
        _questions.Add(new TriviaQuestion("What ship type is in between raft and longship?", "Valheim", new[]{"karve"}));
        _questions.Add(new TriviaQuestion("What creature attacks ships in the Ocean?", "Valheim", new[]{"serpent", "sea serpent"}));
        _questions.Add(new TriviaQuestion("What rare fish can you catch with a fishing rod?", "Valheim", new[]{"tetra", "northern salmon", "anglerfish"}));
        _questions.Add(new TriviaQuestion("What do you need to make a fishing rod?", "Valheim", new[]{"coins", "buy from trader", "haldor"}));
        _questions.Add(new TriviaQuestion("What is the trader's name in Valheim?", "Valheim", new[]{"haldor"}));
        _questions.Add(new TriviaQuestion("What headwear sold by the trader lights up dark places?", "Valheim", new[]{"dverger circlet", "dvergr circlet", "circlet"}));
        _questions.Add(new TriviaQuestion("What item increases your carry weight?", "Valheim", new[]{"megingjord"}));
        _questions.Add(new TriviaQuestion("What biome has wisps?", "Valheim", new[]{"mistlands"}));
        _questions.Add(new TriviaQuestion("What tool do you need to collect wisps?", "Valheim", new[]{"wisp torch", "wisp fountain"}));
        _questions.Add(new TriviaQuestion("What hostile spider-like creature is in Mistlands?", "Valheim", new[]{"seeker", "seekers"}));
        _questions.Add(new TriviaQuestion("What huge flying creature in the Mistlands drops ticks on you?", "Valheim", new[]{"gjall"}));
        _questions.Add(new TriviaQuestion("What small Mistlands parasite latches on and drains your blood?", "Valheim", new[]{"tick", "ticks"}));
        _questions.Add(new TriviaQuestion("What material do you need for Mistlands armor?", "Valheim", new[]{"carapace", "black marble"}));
        _questions.Add(new TriviaQuestion("What stone is found in Mistlands?", "Valheim", new[]{"black marble"}));
        _questions.Add(new TriviaQuestion("What new ore is found in the Ashlands?", "Valheim", new[]{"flametal"}));
        _questions.Add(new TriviaQuestion("What dangerous skeletons are in the Ashlands?", "Valheim", new[]{"charred", "charred warrior", "charred skeleton"}));
        _questions.Add(new TriviaQuestion("What is the main enemy faction in the Ashlands?", "Valheim", new[]{"charred", "asksvins", "morgen"}));
        _questions.Add(new TriviaQuestion("What mushroom can you find in the Black Forest?", "Valheim", new[]{"yellow mushroom", "red mushroom", "mushroom"}));
        _questions.Add(new TriviaQuestion("What type of wood comes from oak trees?", "Valheim", new[]{"fine wood"}));
        _questions.Add(new TriviaQuestion("What type of wood comes from pine trees?", "Valheim", new[]{"core wood"}));
        _questions.Add(new TriviaQuestion("What type of wood comes from birch trees?", "Valheim", new[]{"fine wood"}));
        _questions.Add(new TriviaQuestion("What large Black Forest enemy drops coins when slain?", "Valheim", new[]{"troll", "trolls"}));
        _questions.Add(new TriviaQuestion("How many food slots do you have?", "Valheim", new[]{"3", "three"}));
        _questions.Add(new TriviaQuestion("What happens when your comfort level increases?", "Valheim", new[]{"longer rested buff", "rested longer", "rested time increases"}));
        _questions.Add(new TriviaQuestion("What building piece increases comfort the most?", "Valheim", new[]{"dragon bed", "bed"}));
        _questions.Add(new TriviaQuestion("What happens when you die in Valheim?", "Valheim", new[]{"drop items", "lose skills", "tombstone"}));
        _questions.Add(new TriviaQuestion("What happens to your skills when you die?", "Valheim", new[]{"lose percentage", "decrease", "lower", "reduced"}));
        _questions.Add(new TriviaQuestion("What structure lets you respawn?", "Valheim", new[]{"bed"}));
        _questions.Add(new TriviaQuestion("What do you need to claim a bed?", "Valheim", new[]{"sleep in it", "interact", "right click"}));
        // Two entries can ask about the same fact in different words; each is a separate item in
        // the pool and is drawn independently.
        _questions.Add(new TriviaQuestion("What enemy drops the swamp key?", "Valheim", new[]{"the elder", "elder"}));
        _questions.Add(new TriviaQuestion("What is the maximum skill level?", "Valheim", new[]{"100"}));
        _questions.Add(new TriviaQuestion("What skill affects your stamina usage while running?", "Valheim", new[]{"run", "running"}));
        _questions.Add(new TriviaQuestion("What skill affects your damage with swords?", "Valheim", new[]{"swords"}));
        _questions.Add(new TriviaQuestion("What skill affects your swimming speed?", "Valheim", new[]{"swim", "swimming"}));
        _questions.Add(new TriviaQuestion("What skeleton type uses a bow?", "Valheim", new[]{"skeleton archer", "archer"}));
        _questions.Add(new TriviaQuestion("What type of damage do draugr deal?", "Valheim", new[]{"slash", "pierce", "physical"}));
        _questions.Add(new TriviaQuestion("What do you need to make bronze nails?", "Valheim", new[]{"bronze", "forge"}));
        _questions.Add(new TriviaQuestion("What structure lets you cook meat?", "Valheim", new[]{"cooking station", "campfire", "iron cooking station"}));
        _questions.Add(new TriviaQuestion("What do you need to make sausages?", "Valheim", new[]{"entrails", "raw meat", "thistle", "cauldron"}));
        _questions.Add(new TriviaQuestion("Where do you find entrails?", "Valheim", new[]{"draugr", "swamp"}));
        _questions.Add(new TriviaQuestion("What do you need to plant seeds?", "Valheim", new[]{"cultivator"}));
        // Last built-in entry; once this method returns, Initialize goes on to append the file's
        // entries after these.
        _questions.Add(new TriviaQuestion("What metal do you need for a cultivator?", "Valheim", new[]{"bronze", "core wood"}));
        }
    }
}
