/*
 * Gathers label and description text for game definitions and for keyed strings that start with
 * "Ext_", turns each into a JSON row, and sends the rows in batches to the "translations" table
 * keyed on def_name and lang. The static constructor tries to start at load, and RunIfReady can be
 * called again later; work is scheduled only once sign-in and a token exist. Collection runs as a
 * long event and fills one list plus a shared seen-set, so a row gathered earlier wins over a
 * later one with the same name and language. Upload then runs on its own background thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using RimWorld;
using Verse;
using WorldOfRim.Infrastructure;

namespace WorldOfRim.Extraction;

[StaticConstructorOnStartup]
public static class TranslationExtractor
{
    /// <summary>
    /// Rows per upsert request; the last batch holds the remainder, e.g. 250 rows go out as 100,
    /// 100 and 50.
    /// </summary>
    private const int BatchSize = 100;
    /// <summary>
    /// Set once a run has been scheduled, so a later RunIfReady call cannot queue a second
    /// extraction; it stays false while authentication is missing, which leaves room for a retry.
    /// </summary>
    private static bool _hasRun;

    /// <summary>
    /// Runs at startup through StaticConstructorOnStartup; if the user is not yet authenticated,
    /// this first attempt does nothing.
    /// </summary>
    static TranslationExtractor()
    {
        _hasRun = false;
        RunIfReady();
    }

    public static void RunIfReady()
    {
        if (_hasRun) return;
        // Both a Twitch login and a non-empty backend token are required; without them the flag
        // stays unset and nothing is queued.
        if (!TwitchAuth.IsAuthenticated || string.IsNullOrEmpty(SupabaseClient.SupabaseToken)) return;
        // The flag is set before queueing, so repeated calls while the event is pending do not
        // enqueue it again.
        _hasRun = true;
        LongEventHandler.QueueLongEvent(CollectAndUpload, "WorldOfRim_TranslationExtraction", false, null, true, false);
    }

    /// <summary>
    /// Collects on the calling thread, then starts the upload thread and returns without waiting
    /// for it. The auth check is repeated because this method is public and can be reached without
    /// going through RunIfReady.
    /// </summary>
    public static void CollectAndUpload()
    {
        if (!TwitchAuth.IsAuthenticated || string.IsNullOrEmpty(SupabaseClient.SupabaseToken)) return;

        Log.Message("[WorldOfRim] Extraction des traductions...");

        var translations = new List<string>();
        var seen = new HashSet<string>();

        // A missing active language falls back to "English", which GetLangCode maps to "en".
        string activeLangName = LanguageDatabase.activeLanguage?.FriendlyNameEnglish ?? "English";
        string langCode = GetLangCode(activeLangName);

        // 1. Collect from current active language (fast — DefDatabase)
        CollectActiveLanguage(langCode, translations, seen);

        // 2. If current lang is not English, also collect English labels from Defs XML files
        if (langCode != "en")
        {
            CollectEnglishFromDefFiles(translations, seen);
        }

        // 3. Collect extension keyed keys (Ext_ prefix)
        CollectExtensionKeys(langCode, translations, seen);
        // When the active language is already English, CollectExtensionKeys has tagged the Ext_
        // strings "en", so the file scan is only needed for other languages.
        if (langCode != "en")
        {
            CollectEnglishExtensionKeys(translations, seen);
        }

        Log.Message($"[WorldOfRim] {translations.Count} traductions collectées. Upload en arrière-plan...");

        // After this point only the upload thread reads the list.
        new System.Threading.Thread(() => UploadTranslations(translations))
        {
            // A background thread does not keep the process alive, so an upload still running at
            // exit is cut off.
            IsBackground = true,
            Name = "WorldOfRim_TranslationUpload"
        }.Start();
    }

    /// <summary>
    /// Reads the already-loaded defs, which hold active-language text, and tags every row with
    /// langCode. Each def adds one row per defName unless that defName|lang pair was already seen,
    /// so when two def types share a defName, the type read first here wins.
    /// </summary>
    private static void CollectActiveLanguage(string langCode, List<string> output, HashSet<string> seen)
    {
        foreach (ThingDef def in DefDatabase<ThingDef>.AllDefsListForReading)
        {
            AddTranslation(output, seen, def.defName, langCode, def.label, def.description);
        }

        foreach (HairDef def in DefDatabase<HairDef>.AllDefsListForReading)
        {
            AddTranslation(output, seen, def.defName, langCode, def.label, def.description);
        }

        foreach (BeardDef def in DefDatabase<BeardDef>.AllDefsListForReading)
        {
            AddTranslation(output, seen, def.defName, langCode, def.label, def.description);
        }

        foreach (HeadTypeDef def in DefDatabase<HeadTypeDef>.AllDefsListForReading)
        {
            AddTranslation(output, seen, def.defName, langCode, def.label, def.description);
        }

        foreach (BodyTypeDef def in DefDatabase<BodyTypeDef>.AllDefsListForReading)
        {
            // Body types fall back to their defName as label, so every body type yields a row even
            // without a label or description.
            AddTranslation(output, seen, def.defName, langCode, def.label ?? def.defName, def.description);
        }

        foreach (BackstoryDef def in DefDatabase<BackstoryDef>.AllDefsListForReading)
        {
            // Backstories keep their display text in title, which is sent as the label.
            AddTranslation(output, seen, def.defName, langCode, def.title, def.description);
        }

        foreach (TraitDef def in DefDatabase<TraitDef>.AllDefsListForReading)
        {
            if (def.degreeDatas != null)
            {
                foreach (TraitDegreeData deg in def.degreeDatas)
                {
                    // Traits with several degrees get one key per degree, e.g. degrees -1 and 1 of
                    // a trait named X become X_degree-1 and X_degree1; a single-degree trait uses
                    // its plain defName. ParseDefXmlForEnglish builds the same keys, so both
                    // languages line up.
                    string key = def.degreeDatas.Count > 1 ? $"{def.defName}_degree{deg.degree}" : def.defName;
                    string labelMale = deg.labelMale;
                    string labelFemale = deg.labelFemale;
                    AddTranslation(output, seen, key, langCode, deg.label, deg.description, labelMale, labelFemale);
                }
            }
        }

        foreach (SkillDef def in DefDatabase<SkillDef>.AllDefsListForReading)
        {
            AddTranslation(output, seen, def.defName, langCode, def.skillLabel ?? def.label, def.description);
        }

        // If reading gene defs throws, the exception is swallowed and collection moves on to the
        // next type; rows already added for genes stay in the list.
        try
        {
            foreach (GeneDef gene in DefDatabase<GeneDef>.AllDefsListForReading)
            {
                AddTranslation(output, seen, gene.defName, langCode, gene.label, gene.description);
            }
        }
        catch (Exception) { }

        try
        {
            foreach (XenotypeDef xeno in DefDatabase<XenotypeDef>.AllDefsListForReading)
            {
                AddTranslation(output, seen, xeno.defName, langCode, xeno.label, xeno.description);
            }
        }
        catch (Exception) { }

        try
        {
            foreach (TattooDef tattoo in DefDatabase<TattooDef>.AllDefsListForReading)
            {
                AddTranslation(output, seen, tattoo.defName, langCode, tattoo.label, tattoo.description);
            }
        }
        catch (Exception) { }

        // The key is the defName, and the label prefers pawnLabel, then labelShort, then label.
        // The gerund form gets its own key, defName_gerund.
        foreach (WorkTypeDef def in DefDatabase<WorkTypeDef>.AllDefsListForReading)
        {
            // Labels uses def.pawnLabel directly (e.g. "lifters", "warden") — use pawnLabel as key
            AddTranslation(output, seen, def.defName, langCode, def.pawnLabel ?? def.labelShort ?? def.label, def.description);
            // Gerund form
            if (!string.IsNullOrEmpty(def.gerundLabel))
                AddTranslation(output, seen, def.defName + "_gerund", langCode, def.gerundLabel);
        }

        // WorkTag labels — canonical source of Manual Dexterity/Manual Intelligence/Social/etc.
        // Uses the official WorkTypeDefsUtility.LabelTranslated(WorkTags) which is what RimWorld uses.
        try
        {
            if (LanguageDatabase.activeLanguage != null)
            {
                // Every named WorkTags value except None is read through the game's
                // translated-label helper and stored under WorkTag_ plus the enum name, e.g.
                // WorkTag_Social; empty labels are skipped.
                foreach (WorkTags wt in Enum.GetValues(typeof(WorkTags)))
                {
                    if (wt == WorkTags.None) continue;
                    string lbl = WorkTypeDefsUtility.LabelTranslated(wt);
                    if (!string.IsNullOrEmpty(lbl))
                        AddTranslation(output, seen, "WorkTag_" + wt.ToString(), langCode, lbl);
                }
            }
        }
        catch (Exception) { }

        foreach (StatDef def in DefDatabase<StatDef>.AllDefsListForReading)
        {
            AddTranslation(output, seen, def.defName, langCode, def.label, def.description);
        }

        // Same pattern as genes: a failure here only ends the meditation focus rows.
        try
        {
            foreach (MeditationFocusDef def in DefDatabase<MeditationFocusDef>.AllDefsListForReading)
            {
                AddTranslation(output, seen, def.defName, langCode, def.label, def.description);
            }
        }
        catch (Exception) { }

        foreach (HediffDef def in DefDatabase<HediffDef>.AllDefsListForReading)
        {
            AddTranslation(output, seen, def.defName, langCode, def.label, def.description);
        }

        foreach (BodyPartDef def in DefDatabase<BodyPartDef>.AllDefsListForReading)
        {
            AddTranslation(output, seen, def.defName, langCode, def.label, def.description);
        }
    }

    /// <summary>
    /// Reads raw English text from every running mod's Defs folder, including subfolders, because
    /// the loaded defs hold only the active language. Each file is parsed separately, and a file
    /// that fails to load or parse is skipped without affecting the others.
    /// </summary>
    private static void CollectEnglishFromDefFiles(List<string> output, HashSet<string> seen)
    {
        foreach (ModContentPack mod in LoadedModManager.RunningModsListForReading)
        {
            string defsPath = Path.Combine(mod.RootDir, "Defs");
            if (!Directory.Exists(defsPath)) continue;

            string[] xmlFiles = Directory.GetFiles(defsPath, "*.xml", SearchOption.AllDirectories);
            foreach (string xmlFile in xmlFiles)
            {
                try
                {
                    ParseDefXmlForEnglish(xmlFile, output, seen);
                }
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Only direct children of the root that carry a defName element are read. Rows are tagged "en"
    /// and go through the same seen-set, so when a defName appears in several files or mods, the
    /// first one read wins.
    /// </summary>
    private static void ParseDefXmlForEnglish(string filePath, List<string> output, HashSet<string> seen)
    {
        XmlDocument doc = new XmlDocument();
        // Clearing the resolver stops XmlDocument from fetching external DTDs or entities that the
        // file references.
        doc.XmlResolver = null;
        doc.Load(filePath);

        XmlElement root = doc.DocumentElement;
        if (root == null) return;

        foreach (XmlNode node in root.ChildNodes)
        {
            if (node.NodeType != XmlNodeType.Element) continue;

            XmlNode defNameNode = node["defName"];
            if (defNameNode == null) continue;

            string defName = defNameNode.InnerText;
            string label = null;
            string description = null;

            XmlNode labelNode = node["label"];
            if (labelNode != null) label = labelNode.InnerText;

            // title is used only when there is no label element.
            if (label == null)
            {
                XmlNode titleNode = node["title"];
                if (titleNode != null) label = titleNode.InnerText;
            }

            // Check pawnLabel for WorkTypeDefs
            XmlNode pawnLabelNode = node["pawnLabel"];
            // pawnLabel replaces any label or title found above, so for a work type with both, the
            // pawnLabel text is stored.
            if (pawnLabelNode != null) label = pawnLabelNode.InnerText;

            // Check gerundLabel for WorkTypeDefs
            XmlNode gerundNode = node["gerundLabel"];
            if (gerundNode != null)
            {
                AddTranslation(output, seen, defName + "_gerund", "en", gerundNode.InnerText);
            }

            // skillLabel is checked last and only fills an empty label, so it never overrides
            // label, title or pawnLabel.
            if (label == null)
            {
                XmlNode skillLabelNode = node["skillLabel"];
                if (skillLabelNode != null) label = skillLabelNode.InnerText;
            }

            XmlNode descNode = node["description"];
            if (descNode != null) description = descNode.InnerText;

            // Also store English defaults for all translatable def types (not just extension ones)
            if (label != null || description != null)
            {
                AddTranslation(output, seen, defName, "en", label, description);
            }

            // Check degreeDatas for TraitDef
            XmlNode degreeDatasNode = node["degreeDatas"];
            if (degreeDatasNode != null)
            {
                foreach (XmlNode degreeNode in degreeDatasNode.ChildNodes)
                {
                    if (degreeNode.NodeType != XmlNodeType.Element) continue;
                    string degLabel = degreeNode["label"]?.InnerText;
                    string degDesc = degreeNode["description"]?.InnerText;
                    string degMale = degreeNode["labelMale"]?.InnerText;
                    string degFemale = degreeNode["labelFemale"]?.InnerText;
                    // A missing or non-numeric degree element leaves deg at 0.
                    int deg = 0;
                    XmlNode degNode = degreeNode["degree"];
                    if (degNode != null) int.TryParse(degNode.InnerText, out deg);

                    // Determine key based on actual number of degree children
                    int degreeCount = 0;
                    // Only element children are counted, so comments and whitespace inside
                    // degreeDatas do not turn a single-degree trait into the per-degree key form.
                    foreach (XmlNode dn in degreeDatasNode.ChildNodes)
                        if (dn.NodeType == XmlNodeType.Element) degreeCount++;
                    string key = degreeCount > 1 ? $"{defName}_degree{deg}" : defName;

                    if (degLabel != null || degDesc != null)
                    {
                        AddTranslation(output, seen, key, "en", degLabel, degDesc, degMale, degFemale);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds one JSON object per row by hand, escaping each string through
    /// SupabaseClient.EscapeJsonPublic and writing null for missing fields. For example, defName
    /// Beer, lang fr, label bière and no description give
    /// {"def_name":"Beer","lang":"fr","label":"bière","description":null,"label_male":null,"label_female":null}.
    /// </summary>
    private static void AddTranslation(List<string> output, HashSet<string> seen, string defName, string lang, string label, string description = null, string labelMale = null, string labelFemale = null)
    {
        // A row with neither label nor description is dropped even if gendered labels exist; an
        // empty label next to a description is still sent as an empty string.
        if (string.IsNullOrEmpty(label) && string.IsNullOrEmpty(description)) return;

        string key = defName + "|" + lang;
        // The seen key is defName|lang, so the first row for a pair is kept and every later one is
        // ignored.
        if (seen.Contains(key)) return;
        seen.Add(key);

        string escapedDefName = SupabaseClient.EscapeJsonPublic(defName);
        string escapedLang = SupabaseClient.EscapeJsonPublic(lang);
        string escapedLabel = label != null ? $"\"{SupabaseClient.EscapeJsonPublic(label)}\"" : "null";
        string escapedDesc = description != null ? $"\"{SupabaseClient.EscapeJsonPublic(description)}\"" : "null";
        string escapedLabelMale = labelMale != null ? $"\"{SupabaseClient.EscapeJsonPublic(labelMale)}\"" : "null";
        string escapedLabelFemale = labelFemale != null ? $"\"{SupabaseClient.EscapeJsonPublic(labelFemale)}\"" : "null";

        output.Add($"{{\"def_name\":\"{escapedDefName}\",\"lang\":\"{escapedLang}\",\"label\":{escapedLabel},\"description\":{escapedDesc},\"label_male\":{escapedLabelMale},\"label_female\":{escapedLabelFemale}}}");
    }

    /// <summary>
    /// Runs on the upload thread and sends batches one after another. The value UpsertBatch returns
    /// is added to uploaded, and a return of 0 counts as a failed batch. Logging is deferred
    /// through LongEventHandler.ExecuteWhenFinished rather than done directly on this thread.
    /// </summary>
    private static void UploadTranslations(List<string> translations)
    {
        try
        {
            int uploaded = 0;
            int total = translations.Count;
            int lastMilestone = -1;
            bool hasError = false;

            for (int i = 0; i < total; i += BatchSize)
            {
                // If the token is cleared mid-upload, the remaining batches are abandoned and the
                // final message reports the partial count.
                if (string.IsNullOrEmpty(SupabaseClient.SupabaseToken)) break;

                // The last batch takes whatever is left, e.g. 50 when i is 200 of 250.
                int batchLength = Math.Min(BatchSize, total - i);
                List<string> batch = translations.GetRange(i, batchLength);
                int result = SupabaseClient.UpsertBatch("translations", "def_name,lang", batch);
                uploaded += result;

                // Only the first failing batch logs a warning, so a lost connection does not
                // produce one warning per batch; the text comes from LastError at that moment.
                if (result == 0 && !hasError)
                {
                    string err = SupabaseClient.LastError ?? "unknown";
                    LongEventHandler.ExecuteWhenFinished(() =>
                    {
                        Log.Warning("[WorldOfRim] Erreur upsert translations: " + err);
                    });
                    hasError = true;
                }

                // Percent of rows attempted so far, e.g. 200 of 250 gives 80.
                int pct = total > 0 ? ((i + batchLength) * 100 / total) : BatchSize;
                // A progress line is logged each time the percentage enters a new 5-point band.
                // lastMilestone starts at -1, which integer-divides to 0, so with 250 rows the
                // batches at 40%, 80% and 100% each log.
                if (pct / 5 > lastMilestone / 5)
                {
                    lastMilestone = pct;
                    // The copy fixes the running count at this moment for the deferred log call.
                    int uploadedSoFar = uploaded;
                    LongEventHandler.ExecuteWhenFinished(() => Log.Message($"[WorldOfRim] Traductions : {pct}% ({uploadedSoFar}/{total})"));
                }
            }

            // This line is printed even when batches failed or the loop stopped early; uploaded
            // shows how many rows were accepted.
            LongEventHandler.ExecuteWhenFinished(() =>
            {
                Log.Message($"[WorldOfRim] Traductions : 100% terminé — {uploaded}/{total} envoyées à Supabase.");
            });
        }
        catch (Exception ex)
        {
            string msg = ex.Message;
            LongEventHandler.ExecuteWhenFinished(() => { Log.Error("[WorldOfRim] Erreur upload traductions : " + msg); });
        }
    }

    /// <summary>
    /// Takes the active language's keyed strings whose key starts with Ext_ and uses the key itself
    /// as def_name.
    /// </summary>
    private static void CollectExtensionKeys(string langCode, List<string> output, HashSet<string> seen)
    {
        if (LanguageDatabase.activeLanguage?.keyedReplacements == null) return;

        foreach (KeyValuePair<string, LoadedLanguage.KeyedReplacement> pair in LanguageDatabase.activeLanguage.keyedReplacements)
        {
            if (pair.Key.StartsWith("Ext_"))
            {
                AddTranslation(output, seen, pair.Key, langCode, pair.Value.value);
            }
        }
    }

    /// <summary>
    /// Reads Languages/English/Keyed from every running mod, so English Ext_ strings are sent even
    /// when another language is active. Only direct children of the root whose element name begins
    /// with Ext_ are kept, and a file that fails to load is skipped.
    /// </summary>
    private static void CollectEnglishExtensionKeys(List<string> output, HashSet<string> seen)
    {
        foreach (ModContentPack mod in LoadedModManager.RunningModsListForReading)
        {
            string enPath = Path.Combine(mod.RootDir, "Languages", "English", "Keyed");
            if (!Directory.Exists(enPath)) continue;

            string[] xmlFiles = Directory.GetFiles(enPath, "*.xml", SearchOption.AllDirectories);
            foreach (string xmlFile in xmlFiles)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(xmlFile);
                    if (doc.DocumentElement == null) continue;

                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        if (node.NodeType != XmlNodeType.Element) continue;
                        if (node.Name.StartsWith("Ext_"))
                        {
                            AddTranslation(output, seen, node.Name, "en", node.InnerText);
                        }
                    }
                }
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Maps the game's English language name to a short code; any name not listed is lower-cased,
    /// e.g. Greek becomes greek.
    /// </summary>
    private static string GetLangCode(string friendlyNameEnglish)
    {
        switch (friendlyNameEnglish)
        {
            case "French": return "fr";
            case "English": return "en";
            case "German": return "de";
            case "Spanish": return "es";
            case "Italian": return "it";
            case "Portuguese": return "pt";
            case "PortugueseBrazilian": return "pt-br";
            case "Russian": return "ru";
            case "Chinese": return "zh";
            case "ChineseSimplified": return "zh-cn";
            case "ChineseTraditional": return "zh-tw";
            case "Japanese": return "ja";
            case "Korean": return "ko";
            case "Polish": return "pl";
            case "Dutch": return "nl";
            case "Swedish": return "sv";
            case "Norwegian": return "no";
            case "Danish": return "da";
            case "Finnish": return "fi";
            case "Czech": return "cs";
            case "Hungarian": return "hu";
            case "Romanian": return "ro";
            case "Turkish": return "tr";
            case "Ukrainian": return "uk";
            default: return friendlyNameEnglish.ToLower();
        }
    }
}
