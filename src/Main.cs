/*
 * Hooks the mod into the game and drives its settings window, which shows the Twitch login state,
 * an editable per-channel spawn configuration, the viewer pool status and the deploy queue. The
 * spawn configuration lives in static fields. FetchRemoteConfig fills them on a background thread
 * from one streamer_config row, and the window's sliders, checkboxes and price menus then change
 * them in place. Each edit calls MarkDirty, and TickSave, run once per window draw, sends the
 * whole configuration back with a PATCH after about sixty draws without further edits. The editor
 * appears only after a fetch has succeeded, so a fetch must run first, either from the refresh
 * button or through OnAuthComplete.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using WorldOfRim.Infrastructure;
using WorldOfRim.Pawns;

namespace WorldOfRim
{
    /// <summary>
    /// Mod entry point; the game constructs it at load and calls DoSettingsWindowContents while the
    /// mod's settings window is drawn.
    /// </summary>
    public class Main : Mod
    {
        // ── Remote config ────────────────────────────────────────────────────

        private static bool          _configLoaded;
        /// <summary>
        /// Set while a fetch thread runs; FetchRemoteConfig returns early while it is set, and the
        /// window shows a loading label instead of the editor.
        /// </summary>
        private static bool          _configLoading;
        /// <summary>
        /// Defaults used until a fetch overwrites them; afterwards the sliders keep these four
        /// within 1–10, 1–10, 0–60 and 1–50.
        /// </summary>
        private static int           _slotsMax                = 1;
        private static int           _maxPawnsPerViewer       = 3;
        private static int           _spawnCooldownMinutes    = 5;
        private static int           _maxPendingRequests      = 20;
        /// <summary>
        /// Feature key to enabled flag, as fetched or toggled; a key with no entry counts as
        /// disabled both when drawn and when saved.
        /// </summary>
        private static Dictionary<string, bool>   _spawnFeatures = new Dictionary<string, bool>();
        /// <summary>
        /// Feature key to the Bits product sku that prices it; no entry, or an entry holding null,
        /// means the feature is free.
        /// </summary>
        private static Dictionary<string, string> _spawnSkus     = new Dictionary<string, string>();
        /// <summary>
        /// Products offered in the price menu, sorted by ascending amount after each successful
        /// parse.
        /// </summary>
        private static List<BitsProduct>          _bitsProducts  = new List<BitsProduct>();
        /// <summary>
        /// Message from the last failed fetch, shown above the refresh button; cleared each time a
        /// new fetch starts.
        /// </summary>
        private static string        _configError;

        /// <summary>
        /// Set by MarkDirty; while it is set, TickSave counts draws in _saveTimer and saves once
        /// the count reaches 60.
        /// </summary>
        private static bool          _configDirty;
        private static int           _saveTimer;

        /// <summary>
        /// One purchasable Bits product: its sku and its cost in Bits, which is 0 when the cost
        /// could not be parsed.
        /// </summary>
        private struct BitsProduct { public string sku; public int amount; }

        /// <summary>
        /// Fixed description of one spawn feature. alwaysOn features show ON instead of a checkbox,
        /// and alwaysFree ones show Free instead of a price menu.
        /// </summary>
        private struct FeatureMeta
        {
            public string key;
            public string label;
            public string category; // "base", "allied", "enemy"
            public bool alwaysOn;
            public bool alwaysFree;
        }

        /// <summary>
        /// Row order within each category of the editor follows this table. Only slot_unlock and
        /// queue are alwaysOn, and only queue is alwaysFree. The same fifteen keys are listed
        /// again, in the same order, in SaveRemoteConfig and FetchRemoteConfig, so a new feature
        /// has to be added in all three places to be drawn, saved and loaded.
        /// </summary>
        private static readonly FeatureMeta[] AllFeatures = new[]
        {
            new FeatureMeta { key = "slot_unlock",       label = "Slot Unlock",       category = "base",   alwaysOn = true },
            new FeatureMeta { key = "queue",             label = "Queue",             category = "base",   alwaysOn = true, alwaysFree = true },
            new FeatureMeta { key = "edge_wander",       label = "Edge Wander",       category = "allied" },
            new FeatureMeta { key = "walk_in",           label = "Walk In",           category = "allied" },
            new FeatureMeta { key = "drop_pod",          label = "Drop Pod",          category = "allied" },
            new FeatureMeta { key = "refugee_pod",       label = "Refugee Pod",       category = "allied" },
            new FeatureMeta { key = "stranger_in_black", label = "Stranger in Black", category = "allied" },
            new FeatureMeta { key = "infestation",       label = "Infestation",       category = "allied" },
            new FeatureMeta { key = "shuttle",           label = "Shuttle",           category = "allied" },
            new FeatureMeta { key = "raid_edge_walk",    label = "Raid: Edge Walk",    category = "enemy" },
            new FeatureMeta { key = "raid_drop_pod",     label = "Raid: Drop Pod",     category = "enemy" },
            new FeatureMeta { key = "raid_infestation",  label = "Raid: Infestation",  category = "enemy" },
            new FeatureMeta { key = "raid_shuttle",      label = "Raid: Shuttle",      category = "enemy" },
            new FeatureMeta { key = "siege",             label = "Siege",             category = "enemy" },
            new FeatureMeta { key = "resurrect",         label = "Resurrect",         category = "base" },
        };

        // ─────────────────────────────────────────────────────────────────────

        public static WorldOfRimSettings Settings { get; private set; }

        public Main(ModContentPack content) : base(content)
        {
            // Assigned first because the config methods read the channel id through Settings.
            Settings = GetSettings<WorldOfRimSettings>();
            // PatchAll applies every HarmonyPatch class in this assembly, including the language
            // patch below and the starting-pawn and faction-screen patches.
            new Harmony("fr.ixlelin.worldofrim").PatchAll();
            TwitchAuth.RestoreFromSettings();
            Log.Message("[WorldOfRim] Mod initialisé avec succès !");
        }

        /// <summary>
        /// The game calls this on every frame the window is open, so each frame reads state that
        /// the fetch thread may have changed since the last one. The TickSave call at the end is
        /// what advances the save countdown.
        /// </summary>
        public override void DoSettingsWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            listing.Begin(inRect);

            if (TwitchAuth.IsAuthenticated)
            {
                // ── Twitch section ───────────────────────────────────────────
                listing.Label(string.Format("WorldOfRim_TwitchConnectedAs".Translate(), TwitchAuth.StreamerName));
                if (listing.ButtonText("WorldOfRim_Disconnect".Translate()))
                    TwitchAuth.Disconnect();
            }
            else
            {
                listing.Label("WorldOfRim_TwitchDisconnected".Translate());
                if (listing.ButtonText("WorldOfRim_Connect".Translate()))
                    TwitchAuth.StartOAuthFlow();
            }

            // ── Config section (editable, streamer only) ─────────────────
            listing.GapLine();
            // Four editor states, checked in order: not logged in, fetch running, fetched, and not
            // yet fetched or failed. Only the last state offers a manual refresh.
            if (!TwitchAuth.IsAuthenticated)
            {
                listing.Label("WorldOfRim_ConfigRequiresAuth".Translate());
            }
            else if (_configLoading)
            {
                listing.Label("WorldOfRim_ConfigLoading".Translate());
            }
            else if (_configLoaded)
            {
                DrawEditableConfig(listing);
            }
            else
            {
                // _configError is null before the first fetch, so at that point only the refresh
                // button is shown.
                if (_configError != null)
                    listing.Label("WorldOfRim_ConfigError".Translate() + ": " + _configError);
                if (listing.ButtonText("WorldOfRim_ConfigRefresh".Translate()))
                    FetchRemoteConfig();
            }

            // ── Pool section ──────────────────────────────────────────────
            listing.GapLine();
            if (WorldPawnPool.Loaded)
                listing.Label(string.Format("WorldOfRim_PoolStatus".Translate(),
                    WorldPawnPool.AllPawns.Count));
            else
                listing.Label("WorldOfRim_PoolLoading".Translate());

            if (listing.ButtonText("WorldOfRim_ReloadPool".Translate()))
                WorldPawnPool.Reload();

            // ── Deploy Queue section ──────────────────────────────────────
            listing.Gap();
            listing.Label("WorldOfRim_DeployQueueTitle".Translate());
            // Shown numbered from 1; an empty list shows a placeholder line instead.
            var queueNames = WorldPawnPool.GetDeployQueueNames();
            if (queueNames.Count == 0)
            {
                listing.Label("WorldOfRim_DeployQueueEmpty".Translate());
            }
            else
            {
                for (int i = 0; i < queueNames.Count; i++)
                    listing.Label($"  {i + 1}. {queueNames[i]}");
            }

            // ── Bug Report ─────────────────────────────────────────────────
            listing.Gap();
            if (listing.ButtonText("WorldOfRim_BugReport".Translate()))
                Find.WindowStack.Add(new UI.Dialog_BugReport());

            listing.End();
            // Runs on every draw after listing.End, so pending edits go out about 60 draws after
            // the last change without any further action.
            TickSave();
            base.DoSettingsWindowContents(inRect);
        }

        /// <summary>
        /// Each slider value is cast to int and compared with the stored field. Any difference is
        /// written at once and marks the config dirty, so dragging a slider restarts the save
        /// countdown at every step.
        /// </summary>
        private void DrawEditableConfig(Listing_Standard listing)
        {
            // Slots Max
            listing.Label($"{"WorldOfRim_CfgSlotsMax".Translate()}: {_slotsMax}");
            // The cast truncates the slider's float; for example 3.7 becomes 3.
            int newSlots = (int)listing.Slider(_slotsMax, 1, 10);
            if (newSlots != _slotsMax) { _slotsMax = newSlots; MarkDirty(); }

            listing.Gap(6f);
            listing.Label($"{"WorldOfRim_CfgMaxPawnsPerViewer".Translate()}: {_maxPawnsPerViewer}");
            int newMax = (int)listing.Slider(_maxPawnsPerViewer, 1, 10);
            if (newMax != _maxPawnsPerViewer) { _maxPawnsPerViewer = newMax; MarkDirty(); }

            listing.Gap(6f);
            listing.Label($"{"WorldOfRim_CfgSpawnCooldown".Translate()}: {_spawnCooldownMinutes}");
            int newCD = (int)listing.Slider(_spawnCooldownMinutes, 0, 60);
            if (newCD != _spawnCooldownMinutes) { _spawnCooldownMinutes = newCD; MarkDirty(); }

            listing.Gap(6f);
            listing.Label($"{"WorldOfRim_CfgMaxPending".Translate()}: {_maxPendingRequests}");
            int newPending = (int)listing.Slider(_maxPendingRequests, 1, 50);
            if (newPending != _maxPendingRequests) { _maxPendingRequests = newPending; MarkDirty(); }

            listing.GapLine();
            listing.Label("WorldOfRim_CfgBaseFeatures".Translate());
            listing.Gap(4f);
            DrawFeatureCategory(listing, "base");

            listing.GapLine();
            listing.Label("WorldOfRim_CfgAlliedFeatures".Translate());
            listing.Gap(4f);
            DrawFeatureCategory(listing, "allied");

            listing.GapLine();
            listing.Label("WorldOfRim_CfgEnemyFeatures".Translate());
            listing.Gap(4f);
            DrawFeatureCategory(listing, "enemy");

            listing.Gap(12f);
            // A refresh overwrites the fields being edited with the values of the stored row.
            if (listing.ButtonText("WorldOfRim_ConfigRefresh".Translate()))
                FetchRemoteConfig();
        }

        /// <summary>
        /// Draws one 28-pixel row for each feature of the given category, in AllFeatures order.
        /// Each row holds a status box at x+0, the label at x+30 and the price at x+200.
        /// </summary>
        private void DrawFeatureCategory(Listing_Standard listing, string category)
        {
            foreach (var f in AllFeatures)
            {
                if (f.category != category) continue;

                // Enabled if the feature is alwaysOn or has a true entry; this method never writes
                // entries for alwaysOn features.
                bool enabled = f.alwaysOn || (_spawnFeatures.ContainsKey(f.key) && _spawnFeatures[f.key]);
                // Null when no price was chosen, which displays as Free.
                string currentSku = _spawnSkus.ContainsKey(f.key) ? _spawnSkus[f.key] : null;

                var rect = listing.GetRect(28f);

                // Checkbox
                if (f.alwaysOn)
                {
                    var labelRect = new Rect(rect.x, rect.y, 24f, 24f);
                    Widgets.Label(labelRect, "ON");
                }
                else
                {
                    var checkRect = new Rect(rect.x, rect.y, 24f, 24f);
                    bool val = enabled;
                    // Widgets.Checkbox flips val when clicked; a click is detected by comparing
                    // val with the value that was drawn.
                    Widgets.Checkbox(checkRect.position, ref val);
                    if (val != enabled) { _spawnFeatures[f.key] = val; MarkDirty(); }
                }

                // Label
                var nameRect = new Rect(rect.x + 30f, rect.y, 160f, 24f);
                Widgets.Label(nameRect, f.label);

                // Price / Free dropdown
                if (f.alwaysFree)
                {
                    var priceRect = new Rect(rect.x + 200f, rect.y, 120f, 24f);
                    Widgets.Label(priceRect, "Free");
                }
                else if (enabled)
                {
                    // For example, an sku matching a product whose amount is 100 shows "100 Bits",
                    // and an sku with no matching product shows the sku text itself.
                    string priceLabel = string.IsNullOrEmpty(currentSku) ? "Free" : GetPriceLabel(currentSku);
                    var dropRect = new Rect(rect.x + 200f, rect.y, 120f, 24f);
                    if (Widgets.ButtonText(dropRect, priceLabel))
                    {
                        var options = new List<FloatMenuOption>();
                        // The option closures run later, when the streamer picks an entry, and
                        // each one writes to this row's key.
                        string capturedKey = f.key;
                        options.Add(new FloatMenuOption("Free", () =>
                        {
                            // Free is stored as a null value, so the key stays in _spawnSkus and
                            // is saved as a JSON null.
                            _spawnSkus[capturedKey] = null;
                            MarkDirty();
                        }));
                        foreach (var bp in _bitsProducts)
                        {
                            // The menu lists Free first, then one option per product in
                            // _bitsProducts order, which is ascending by amount after a fetch.
                            var prod = bp;
                            options.Add(new FloatMenuOption($"{prod.amount} Bits", () =>
                            {
                                _spawnSkus[capturedKey] = prod.sku;
                                MarkDirty();
                            }));
                        }
                        Find.WindowStack.Add(new FloatMenu(options));
                    }
                }
            }
        }

        /// <summary>
        /// Formats the amount of the first product with this sku; otherwise falls back to the raw
        /// sku, or to Free when the sku is null.
        /// </summary>
        private string GetPriceLabel(string sku)
        {
            foreach (var p in _bitsProducts)
                if (p.sku == sku) return $"{p.amount} Bits";
            return sku ?? "Free";
        }

        /// <summary>
        /// Resetting the counter means the save happens only after about 60 draws with no further
        /// edit.
        /// </summary>
        private static void MarkDirty()
        {
            _configDirty = true;
            _saveTimer = 0; // reset debounce
        }

        // Called every frame while settings are open — debounces saves
        public static void TickSave()
        {
            // No save while a fetch is refilling the config it would send.
            if (!_configDirty || _configLoading) return;
            _saveTimer++;
            if (_saveTimer < 60) return; // ~1 second debounce
            // Flag and counter are cleared before the save, so an edit made during the request
            // starts a new countdown.
            _configDirty = false;
            _saveTimer = 0;
            SaveRemoteConfig();
        }

        /// <summary>
        /// Serialises the whole configuration into one JSON object and PATCHes it onto the
        /// streamer_config row whose channel_id equals the stored channel id. Nothing is sent when
        /// no channel id is stored.
        /// </summary>
        private static void SaveRemoteConfig()
        {
            string channelId = Settings?.channelId;
            if (string.IsNullOrEmpty(channelId)) return;

            // Build JSON manually
            var sb = new StringBuilder();
            sb.Append("{");
            bool first = true;
            // Each feature becomes {"enabled":bool,"sku":string or null}, and a key with no entry
            // in _spawnFeatures is written as disabled. For example, walk_in enabled with no price
            // gives "walk_in":{"enabled":true,"sku":null}.
            string[] featureOrder = new[] { "slot_unlock", "queue", "edge_wander", "walk_in", "drop_pod", "refugee_pod", "stranger_in_black", "infestation", "shuttle", "raid_edge_walk", "raid_drop_pod", "raid_infestation", "raid_shuttle", "siege", "resurrect" };
            foreach (var key in featureOrder)
            {
                if (!first) sb.Append(",");
                bool enabled = _spawnFeatures.ContainsKey(key) && _spawnFeatures[key];
                string sku = _spawnSkus.ContainsKey(key) ? _spawnSkus[key] : null;
                string skuJson = sku != null ? "\"" + sku + "\"" : "null";
                sb.Append("\"" + key + "\":{\"enabled\":" + (enabled ? "true" : "false") + ",\"sku\":" + skuJson + "}");
                first = false;
            }
            sb.Append("}");

            // Top-level keys match the names FetchRemoteConfig reads back. Values are taken from
            // the fields now, on the calling thread, so edits made after this point are not part
            // of this request.
            string json = "{"
                + "\"slots_max\":" + _slotsMax + ","
                + "\"max_pawns_per_viewer\":" + _maxPawnsPerViewer + ","
                + "\"spawn_cooldown_minutes\":" + _spawnCooldownMinutes + ","
                + "\"max_pending_requests\":" + _maxPendingRequests + ","
                + "\"spawn_config\":" + sb.ToString()
                + "}";

            // Sent on a new thread so drawing does not wait for the request. A failure only logs a
            // warning and does not mark the config dirty again.
            var thread = new Thread(() =>
            {
                try
                {
                    string url = SupabaseClient.SupabaseUrl + "/rest/v1/streamer_config?channel_id=eq." + Uri.EscapeDataString(channelId);
                    string response = SupabaseClient.Patch(url, json, false);
                    if (response != null)
                        Log.Message("[WorldOfRim] Config saved to Supabase.");
                    else
                        Log.Warning("[WorldOfRim] Config save returned null.");
                }
                catch (Exception e)
                {
                    Log.Warning($"[WorldOfRim] Config save error: {e.Message}");
                }
            });
            thread.Start();
        }

        /// <summary>
        /// Starts one background fetch of the channel's streamer_config row and copies it into the
        /// static fields. Does nothing while a fetch is running or when no channel id is stored.
        /// _configLoaded is set only when parsing reaches the end without an exception, and that
        /// flag is what makes the window show the editor.
        /// </summary>
        public static void FetchRemoteConfig()
        {
            if (_configLoading) return;
            string channelId = Settings?.channelId;
            if (string.IsNullOrEmpty(channelId)) return;
            // Set on the calling thread before the worker starts, so a second call in the meantime
            // stops at the guard above.
            _configLoading = true;
            _configError   = null;

            var thread = new Thread(() =>
            {
                try
                {
                    string url = SupabaseClient.SupabaseUrl + "/rest/v1/streamer_config?channel_id=eq."
                               + Uri.EscapeDataString(channelId) + "&limit=1";
                    string response = SupabaseClient.Get(url, false);

                    // An empty reply or an empty JSON array means no row exists for this channel.
                    if (string.IsNullOrEmpty(response) || response == "[]")
                    {
                        _configError = "No config found";
                        _configLoading = false;
                        return;
                    }

                    // Extract first object from array
                    string obj = JsonParser.ExtractFirstObject(response);
                    if (obj == null)
                    {
                        _configError = "Parse error";
                        _configLoading = false;
                        return;
                    }

                    string val;
                    // Each field is updated only if its key is present. int.TryParse writes 0 into
                    // the field when the text is not a whole number; for example, 2.5 gives 0.
                    val = JsonParser.ExtractNumber(obj, "slots_max");          if (val != null) int.TryParse(val, out _slotsMax);
                    val = JsonParser.ExtractNumber(obj, "max_pawns_per_viewer"); if (val != null) int.TryParse(val, out _maxPawnsPerViewer);
                    val = JsonParser.ExtractNumber(obj, "spawn_cooldown_minutes"); if (val != null) int.TryParse(val, out _spawnCooldownMinutes);
                    val = JsonParser.ExtractNumber(obj, "max_pending_requests"); if (val != null) int.TryParse(val, out _maxPendingRequests);

                    // Features
                    string scObj = JsonParser.ExtractObject(obj, "spawn_config");
                    if (scObj != null)
                    {
                        // Both maps are cleared only when spawn_config is present, so a row
                        // without it keeps the previous features and prices.
                        _spawnFeatures.Clear();
                        _spawnSkus.Clear();
                        string[] keys = { "slot_unlock", "queue", "edge_wander", "walk_in", "drop_pod", "refugee_pod", "stranger_in_black", "infestation", "shuttle", "raid_edge_walk", "raid_drop_pod", "raid_infestation", "raid_shuttle", "siege", "resurrect" };
                        foreach (string k in keys)
                        {
                            string f = JsonParser.ExtractObject(scObj, k);
                            if (f != null)
                            {
                                // Enabled is detected by text match on the feature object, with
                                // zero or one space after the colon; any other spelling reads as
                                // disabled.
                                bool en = f.Contains("\"enabled\":true") || f.Contains("\"enabled\": true");
                                _spawnFeatures[k] = en;
                                string sku = JsonParser.ExtractString(f, "sku");
                                // No entry is added for a missing, empty or literal "null" sku, so
                                // that feature shows as Free.
                                if (!string.IsNullOrEmpty(sku) && sku != "null")
                                    _spawnSkus[k] = sku;
                            }
                        }
                    }

                    // Parse bits_products
                    _bitsProducts.Clear();
                    // When bits_products is missing, the list stays empty after the clear above,
                    // which leaves Free as the only menu option.
                    string productsArr = JsonParser.ExtractArrayContent(obj, "bits_products");
                    if (productsArr != null)
                    {
                        // Walks the array text one top-level object at a time by counting braces,
                        // so nested objects such as cost stay inside their product.
                        int pPos = 0;
                        while (pPos < productsArr.Length)
                        {
                            int objStart = productsArr.IndexOf('{', pPos);
                            if (objStart < 0) break;
                            int depth = 0;
                            int objEnd = objStart;
                            // For example, in {"sku":"a","cost":{"amount":5}} the depth rises to 2
                            // at cost and returns to 0 only at the last brace, which becomes
                            // objEnd.
                            for (int i = objStart; i < productsArr.Length; i++)
                            {
                                if (productsArr[i] == '{') depth++;
                                else if (productsArr[i] == '}') { depth--; if (depth == 0) { objEnd = i; break; } }
                            }
                            string pObj = productsArr.Substring(objStart, objEnd - objStart + 1);
                            string sku = JsonParser.ExtractString(pObj, "sku");
                            string costObj = JsonParser.ExtractObject(pObj, "cost");
                            // The amount may be stored as a string or as a number, so both are
                            // tried; a product without a parsable amount keeps 0.
                            string amountStr = costObj != null ? (JsonParser.ExtractString(costObj, "amount") ?? JsonParser.ExtractNumber(costObj, "amount")) : null;
                            int amount = 0;
                            if (amountStr != null) int.TryParse(amountStr, out amount);
                            // Products without an sku are dropped.
                            if (!string.IsNullOrEmpty(sku))
                                _bitsProducts.Add(new BitsProduct { sku = sku, amount = amount });
                            pPos = objEnd + 1;
                        }
                        // Sorted ascending so the price menu lists the cheapest product first.
                        _bitsProducts.Sort((a, b) => a.amount.CompareTo(b.amount));
                    }

                    _configLoaded = true;
                }
                catch (Exception e)
                {
                    // An exception leaves _configLoaded unchanged, so an earlier successful load
                    // keeps the editor visible.
                    _configError = e.Message;
                    Log.Warning($"[WorldOfRim] Config fetch error: {e.Message}");
                }
                finally
                {
                    // Runs on every exit path, including the early returns above.
                    _configLoading = false;
                }
            });
            thread.Start();
        }

        /// <summary>
        /// Delegates to FetchRemoteConfig, which ignores the call while a fetch is running.
        /// </summary>
        public static void OnAuthComplete() => FetchRemoteConfig();

        /// <summary>
        /// Title of this mod's entry in the game's mod settings list.
        /// </summary>
        public override string SettingsCategory() => "WorldOfRim";
    }

    // Patch: re-run extraction on language change
    [HarmonyPatch(typeof(LanguageDatabase), "SelectLanguage")]
    public static class LanguageChangePatch
    {
        /// <summary>
        /// Runs after each language selection. It queues the translation collection and upload as a
        /// long event under the given loading-text key, with doAsynchronously false so the work
        /// runs on the main thread.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix()
        {
            LongEventHandler.QueueLongEvent(
                Extraction.TranslationExtractor.CollectAndUpload,
                "WorldOfRim_ExtractingTranslations",
                false, null);
        }
    }
}
