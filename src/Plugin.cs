/*
 * Pins the places and phone numbers that case objectives point at onto the case board, so they can
 * be clicked and travelled to. Harmony hooks on Case.AddObjective, Strings.GetContainedValue and
 * Human.RevealSighting feed Pinner. A once-a-second ScanBehaviour walks every active case, pins
 * the place named in the murderer's clean-up call and drains the sighting places queued by
 * SightingProbe. Pinner's static Once set, keyed by case name plus place name or phone number,
 * keeps a lead from being pinned twice. CleanUpWords.Heard and SightingProbe.Heard hand places
 * from the word hooks to the scan, and the config entries bound in Load gate each kind of pin.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace SoDPinObjectiveLeads
{
    [BepInPlugin(GUID, "Pin Objective Leads", VER)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Identity and version passed to BepInPlugin; VER is also printed in the startup log line.
        /// </summary>
        public const string GUID = "alnotra.sod.pinobjectiveleads";
        public const string VER = "1.0.0";
        /// <summary>
        /// Set first thing in Load, and every class here logs through it, so nothing may log before
        /// Load runs.
        /// </summary>
        internal static ManualLogSource L;

        /// <summary>
        /// Bound in Load and read on every pin attempt, so a changed config value takes effect on
        /// the next scan.
        /// </summary>
        internal static ConfigEntry<bool> PinAddresses;
        internal static ConfigEntry<bool> PinPhones;
        internal static ConfigEntry<bool> IncludeMurder;
        internal static ConfigEntry<bool> IncludeSideJobs;
        internal static ConfigEntry<bool> PinSightings;

        public override void Load()
        {
            // Assigned before the patches below are applied, because their handlers log through L
            // as soon as they fire.
            L = Log;

            PinAddresses = Config.Bind("Pin", "Addresses", true, "When a HUD objective names a place (Fry Boulevard, an apartment), pin it on that case board so it is clickable and you can autotravel.");
            PinPhones = Config.Bind("Pin", "Phones", true, "When a HUD objective is a call or a phone at a place, pin that number on the case board.");
            PinSightings = Config.Bind("Pin", "Sightings", true, "When you ask someone \"Have you seen...\" and they name a place (where they saw the person, or where the person lives or works), pin it on the case board.");
            IncludeMurder = Config.Bind("Cases", "Murder", true, "Also pin from murder-case objectives.");
            IncludeSideJobs = Config.Bind("Cases", "SideJobs", true, "Also pin from sidejob objectives.");

            // Each call applies the Harmony attributes on one class. CleanUpWords and
            // SightingProbe both postfix Strings.GetContainedValue, so every resolved word passes
            // through both handlers.
            Harmony.CreateAndPatchAll(typeof(AddObjectivePatch));
            Harmony.CreateAndPatchAll(typeof(CleanUpWords));
            Harmony.CreateAndPatchAll(typeof(SightingProbe));

            // A slow scan of every live case catches objectives that were not
            // just added; Once[] and the panel's own pinned check keep it from
            // repeating.
            AddComponent<ScanBehaviour>();

            // The values logged are those read at load time; PinSightings is not included.
            L.LogInfo($"=== SoDPinObjectiveLeads {VER} starting addr={PinAddresses.Value} phone={PinPhones.Value} murder={IncludeMurder.Value} sidejob={IncludeSideJobs.Value} ===");
        }
    }

    // Drives the scan once a second.
    public class ScanBehaviour : MonoBehaviour
    {
        /// <summary>
        /// IL2CPP-injected MonoBehaviours need this pointer constructor so the native object can be
        /// wrapped when AddComponent creates it.
        /// </summary>
        public ScanBehaviour(IntPtr ptr) : base(ptr) { }

        void Update()
        {
            // Unscaled time keeps the scan running while the game is paused or its time scale
            // changes.
            _acc += Time.unscaledDeltaTime;
            if (_acc < 1f) return;
            // The counter resets to zero rather than subtracting one second, so a long 1.7 s frame
            // triggers one scan, not a catch-up burst.
            _acc = 0f;
            Pinner.ScanActiveCases();
        }

        float _acc;
    }

    // The murderer's clean-up call names a place. Resolving the killer's
    // "cleanupreward" word arms this; the first address whose name is
    // resolved within the following 30 seconds is kept.
    [HarmonyLib.HarmonyPatch(typeof(Strings), nameof(Strings.GetContainedValue))]
    public static class CleanUpWords
    {
        /// <summary>
        /// -1 starts disarmed, since unscaledTime is never negative.
        /// </summary>
        static float armedUntil = -1f;
        /// <summary>
        /// The last address the clean-up call named, read by Pinner.CleanUpCall. It is not cleared
        /// after pinning, so Pinner's Once set is what stops repeats.
        /// </summary>
        internal static NewGameLocation Heard;

        static void Postfix(string withinScope, string newValue, Il2CppSystem.Object inputObject)
        {
            try
            {
                // Null-safe, case-insensitive comparison of the scope and the word.
                string ls = (withinScope ?? "").ToLowerInvariant();
                string lv = (newValue ?? "").ToLowerInvariant();
                // Example: the reward word resolves at t=100, so names resolved until t=130 are
                // accepted.
                if (ls == "killer" && lv == "cleanupreward") { armedUntil = Time.unscaledTime + 30f; return; }
                // Outside the window, only a "name" word with an object behind it can be taken.
                if (Time.unscaledTime > armedUntil || inputObject == null || lv != "name") return;
                // TryCast yields null for non-address objects such as people or streets, so those
                // leave the window armed.
                var address = inputObject.TryCast<NewAddress>();
                if (address == null) return;
                // Disarming here keeps only the first address named.
                armedUntil = -1f;
                Heard = address;
                Plugin.L.LogInfo($"[PIN] clean-up call names {address.name}");
            }
            catch { }
        }
    }

    // Re-scan a case whenever it gains an objective.
    [HarmonyLib.HarmonyPatch(typeof(Case), nameof(Case.AddObjective))]
    public static class AddObjectivePatch
    {
        /// <summary>
        /// Runs after AddObjective returns. Exceptions are logged and swallowed so the game's own
        /// call is never interrupted.
        /// </summary>
        static void Postfix(Case __instance)
        {
            try { Pinner.PinFromCase(__instance); }
            catch (Exception e) { Plugin.L.LogInfo($"[PIN] AddObjective: {e.Message}"); }
        }
    }

    /// <summary>
    /// Shared pinning logic, driven by both the AddObjective hook and the once-a-second scan. Its
    /// static state lasts the whole session.
    /// </summary>
    internal static class Pinner
    {
        /// <summary>
        /// Keys look like "case:loc:place", "case:loc:place:answer" and "case:phone:number". The
        /// set is never cleared, so a lead the player unpins is not pinned again by this code.
        /// </summary>
        static readonly HashSet<string> Once = new HashSet<string>();
        /// <summary>
        /// Last logged signature per case name, so the once-a-second scan logs a case only when its
        /// counts change.
        /// </summary>
        static readonly Dictionary<string, string> LastSig = new Dictionary<string, string>();
        /// <summary>
        /// -1 makes the first scan log the count even when there are no cases.
        /// </summary>
        static int _lastActive = -1;

        static void LogSig(Case c, string sig, string msg)
        {
            string cn = c.name != null ? c.name : "?";
            // Cases are keyed by name, so cases with the same name share one slot.
            string prev; if (LastSig.TryGetValue(cn, out prev) && prev == sig) return;
            LastSig[cn] = sig;
            Plugin.L.LogInfo($"[PIN] {msg}");
        }

        internal static void ScanActiveCases()
        {
            try
            {
                var panel = CasePanelController.Instance;
                if (panel == null || panel.activeCases == null) return;
                var cases = panel.activeCases;
                if (cases.Count != _lastActive) { _lastActive = cases.Count; Plugin.L.LogInfo($"[PIN] active cases={cases.Count}"); }
                // Cases are pinned first, then the clean-up call's place, then queued sighting
                // places. Any exception ends that scan silently until the next second.
                for (int i = 0; i < cases.Count; i++) PinFromCase(cases[i]);
                CleanUpCall(panel);
                Sightings(panel);
            }
            catch { }
        }

        /// <summary>
        /// Gathers every trigger of each unfinished objective, resolves each trigger to a location
        /// and tries to pin that place and its phones. The counters only feed the change-only log
        /// line.
        /// </summary>
        internal static void PinFromCase(Case c)
        {
            if (c == null) return;
            string type = "?";
            // type stays "?" if the case type cannot be read.
            try { type = c.caseType.ToString(); } catch { }
            if (!CaseWanted(c))
            {
                LogSig(c, "unwanted:" + type, $"case={c.name} type={type} skipped: type not wanted or disabled in config");
                return;
            }
            var panel = CasePanelController.Instance;
            if (panel == null) return;
            var objs = c.currentActiveObjectives;
            if (objs == null)
            {
                LogSig(c, "nullobjs", $"case={c.name} type={type} currentActiveObjectives is null");
                return;
            }

            int pinned = 0, triggers = 0, withLoc = 0, named = 0, phones = 0;
            for (int i = 0; i < objs.Count; i++)
            {
                var obj = objs[i];
                if (obj == null || obj.isComplete || obj.isCancelled) continue;

                // Triggers come from the queue element, the applied progress and the add-on. Each
                // source is read in its own try, so a failure in one keeps the others.
                var list = new List<Objective.ObjectiveTrigger>();
                try { if (obj.queueElement != null && obj.queueElement.triggers != null) foreach (var q in obj.queueElement.triggers) list.Add(q); } catch { }
                try { if (obj.appliedProgress != null) foreach (var q in obj.appliedProgress) list.Add(q); } catch { }
                try { if (obj.objectiveAddOn != null) list.Add(obj.objectiveAddOn); } catch { }

                for (int k = 0; k < list.Count; k++)
                {
                    var trg = list[k];
                    if (trg == null) continue;
                    triggers++;
                    // loc may be null. IsNamed and PinNamedLocation reject null, while PinPhonesAt
                    // can still use the trigger's own telephone evidence.
                    NewGameLocation loc = LocationFromTrigger(trg);
                    if (loc != null) withLoc++;
                    if (IsNamed(loc)) named++;
                    bool phone = IsPhoneTrigger(trg);
                    if (phone) phones++;
                    if (Plugin.PinAddresses.Value && PinNamedLocation(panel, c, loc, "obj")) pinned++;
                    // One trigger can pin both a place and phones, so pinned can rise by two per
                    // trigger.
                    if (Plugin.PinPhones.Value && phone && PinPhonesAt(panel, c, loc, trg)) pinned++;
                }
            }

            // The signature is objs/triggers/withLoc/named/phones, for example "3/5/2/1/0". A new
            // line is logged only when one of these counts changes.
            LogSig(c, $"{objs.Count}/{triggers}/{withLoc}/{named}/{phones}",
                $"case={c.name} type={type} objs={objs.Count} triggers={triggers} withLocation={withLoc} named={named} phoneTriggers={phones}");

            // Lock the cursor again after pinning.
            if (pinned > 0)
            {
                Plugin.L.LogInfo($"[PIN] relock after {pinned} pins case={c.name}");
                try
                {
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }
                catch { }
            }
        }

        /// <summary>
        /// Asks for a board pin under this one key; a non-null result counts as already pinned. Any
        /// error counts as not pinned, so pinning goes ahead.
        /// </summary>
        static bool AlreadyPinned(Evidence ev, Evidence.DataKey key)
        {
            try
            {
                var keys = new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>();
                keys.Add(key);
                return ev.GetPinned(keys) != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Case types other than murder and side job are always wanted, and so is a case whose type
        /// cannot be read.
        /// </summary>
        static bool CaseWanted(Case c)
        {
            try
            {
                var type = c.caseType;
                if (type == Case.CaseType.Murder) return Plugin.IncludeMurder.Value;
                if (type == Case.CaseType.SideJob) return Plugin.IncludeSideJobs.Value;
                return true;
            }
            catch { return true; }
        }

        // The triggers that are about a call or a phone.
        static bool IsPhoneTrigger(Objective.ObjectiveTrigger t)
        {
            try
            {
                // Only the four call-related trigger types count as phone triggers; any error
                // means not a phone trigger.
                var type = t.triggerType;
                return type == Objective.ObjectiveTriggerType.makeCall
                    || type == Objective.ObjectiveTriggerType.answerPhone
                    || type == Objective.ObjectiveTriggerType.callNumber
                    || type == Objective.ObjectiveTriggerType.receiveCall;
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries the sources in a fixed order and returns the first hit: the direct location, room,
        /// door's wall node, node, interactable's node, address ID, then street ID.
        /// </summary>
        static NewGameLocation LocationFromTrigger(Objective.ObjectiveTrigger t)
        {
            try { if (t.gameLocation != null) return t.gameLocation; } catch { }
            try { if (t.room != null && t.room.gameLocation != null) return t.room.gameLocation; } catch { }
            try { if (t.door != null && t.door.wall != null && t.door.wall.node != null) return t.door.wall.node.gameLocation; } catch { }
            try { if (t.node != null && t.node.gameLocation != null) return t.node.gameLocation; } catch { }
            try { if (t.interactable != null && t.interactable.node != null) return t.interactable.node.gameLocation; } catch { }
            try
            {
                // IDs of zero or below mean no address.
                if (t.addressID > 0)
                {
                    var city = CityData.Instance;
                    NewAddress address;
                    if (city != null && city.addressDictionary != null && city.addressDictionary.TryGetValue(t.addressID, out address)) return address;
                }
            }
            catch { }
            try
            {
                if (t.streetID > 0)
                {
                    // Streets are found by a linear search for a matching streetID and returned as
                    // a location.
                    var streets = CityData.Instance != null ? CityData.Instance.streetDirectory : null;
                    if (streets != null)
                        for (int i = 0; i < streets.Count; i++)
                        {
                            var s = streets[i];
                            if (s != null && s.streetID == t.streetID) return s;
                        }
                }
            }
            catch { }
            return null;
        }

        // ---------------- locations ----------------

        static bool IsNamed(NewGameLocation loc)
        {
            // Rejects null, empty names and any name containing "unknown" in any letter case, such
            // as "Unknown Address".
            if (loc == null) return false;
            try
            {
                string n = loc.name;
                if (string.IsNullOrEmpty(n)) return false;
                string l = n.ToLowerInvariant();
                return l != "unknown" && !l.Contains("unknown");
            }
            catch { return false; }
        }

        /// <summary>
        /// Pins one place onto case c unless it is unnamed, an answer, or already recorded. Returns
        /// true only when a new pin is made, which PinFromCase counts.
        /// </summary>
        static bool PinNamedLocation(CasePanelController panel, Case c, NewGameLocation loc, string why)
        {
            if (!IsNamed(loc)) return false;
            // The key uses names, so two places with the same name in one case share one key.
            string key = c.name + ":loc:" + loc.name;
            if (IsAnswer(c, loc))
            {
                // HashSet.Add returns true only the first time, so the answer notice is logged
                // once per case and place.
                if (Once.Add(key + ":answer")) Plugin.L.LogInfo($"[PIN] not pinned, it is an answer: {loc.name} ({why}) case={c.name}");
                return false;
            }
            if (Once.Contains(key)) return false;
            try
            {
                var ev = loc.evidenceEntry;
                if (ev == null) return false;
                // Discoveries and custom names are set before pinning so the card shows the name
                // and address. Each step is guarded on its own.
                try { ev.AddDiscovery(Evidence.Discovery.addressDiscovery); } catch { }
                try { ev.AddDiscovery(Evidence.Discovery.nameDiscovery); } catch { }
                try { ev.AddOrSetCustomName(Evidence.DataKey.name, loc.name); } catch { }
                try { ev.AddOrSetCustomName(Evidence.DataKey.address, loc.name); } catch { }

                // The pin carries address, name and location, and the duplicate check below uses
                // the same three keys.
                var keys = new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>();
                keys.Add(Evidence.DataKey.address);
                keys.Add(Evidence.DataKey.name);
                keys.Add(Evidence.DataKey.location);

                bool already = false;
                try { already = ev.GetPinned(keys) != null; } catch { }
                // If the three-key lookup finds nothing, a lookup on address alone also counts as
                // already pinned.
                if (!already) already = AlreadyPinned(ev, Evidence.DataKey.address);
                if (already)
                {
                    // Recording the key means later scans skip this place without asking the
                    // evidence again.
                    Once.Add(key);
                    Plugin.L.LogInfo($"[PIN] location already pinned, skipped {loc.name} ({why}) case={c.name}");
                    return false;
                }

                // Once is updated only after this call returns. If it throws, the catch logs the
                // error and the next scan tries again.
                panel.PinToCasePanel(c, ev, keys, true, Vector2.zero, false);
                Once.Add(key);
                Plugin.L.LogInfo($"[PIN] location {loc.name} ({why}) case={c.name}");
                return true;
            }
            catch (Exception e)
            {
                Plugin.L.LogInfo($"[PIN] loc {why}: {e.Message}");
                return false;
            }
        }

        // A side job's answer - its target's home or workplace, or where its
        // items lie - is never pinned; that would give it away.
        static bool IsAnswer(Case c, NewGameLocation loc)
        {
            // Compares native pointers, since two IL2CPP wrappers can refer to the same game
            // object.
            bool Same(NewGameLocation x) => x != null && x.Pointer == loc.Pointer;
            try
            {
                SideJob job = c != null ? c.job : null;
                if (job == null || loc == null) return false;
                Human p = job.purp;
                if (p != null)
                {
                    if (Same(p.home)) return true;
                    try { if (Same(p.job?.employer?.address)) return true; } catch { }
                }
                if (job.activeJobItems != null)
                    foreach (var kv in job.activeJobItems)
                        try { var itm = kv.Value; var nd = itm?.node ?? itm?.spawnNode; if (Same(nd?.gameLocation)) return true; } catch { }
            }
            catch { }
            return false;
        }

        // ---------------- phones ----------------

        static bool PinPhonesAt(CasePanelController panel, Case c, NewGameLocation loc, Objective.ObjectiveTrigger t)
        {
            // Tries the telephone in the trigger's own evidence first, then at most two phones at
            // the location. For example, a place with five phones pins only the first two. Returns
            // true if any pin was made.
            int pinned = 0;
            try
            {
                var ev = t.evidence;
                var et = ev != null ? ev.TryCast<EvidenceTelephone>() : null;
                if (et != null && et.telephone != null && PinTelephone(panel, c, et.telephone, "trigger")) pinned++;
            }
            catch { }
            try
            {
                if (loc != null && loc.telephones != null)
                {
                    int count = loc.telephones.Count;
                    if (count > 2) count = 2;
                    for (int i = 0; i < count; i++)
                        if (PinTelephone(panel, c, loc.telephones[i], "loc")) pinned++;
                }
            }
            catch { }
            return pinned > 0;
        }

        static bool PinTelephone(CasePanelController panel, Case c, Telephone tel, string why)
        {
            if (tel == null) return false;
            // Phones are keyed by number, so the same number reached through the trigger and
            // through the location is pinned once per case.
            string key = c.name + ":phone:" + tel.number;
            if (Once.Contains(key)) return false;
            try
            {
                // Evidence is created on demand and then read back; if it is still missing,
                // nothing is pinned.
                if (tel.telephoneEntry == null) tel.CreateEvidence();
                var ev = tel.telephoneEntry;
                if (ev == null) return false;
                try { ev.AddDiscovery(Evidence.Discovery.phoneDiscovery); } catch { }
                if (AlreadyPinned(ev, Evidence.DataKey.telephoneNumber))
                {
                    Once.Add(key);
                    Plugin.L.LogInfo($"[PIN] phone already pinned, skipped {tel.numberString} ({why}) case={c.name}");
                    return false;
                }
                panel.PinToCasePanel(c, ev, Evidence.DataKey.telephoneNumber, true, Vector2.zero, false);
                Once.Add(key);
                Plugin.L.LogInfo($"[PIN] phone {tel.numberString} ({why}) case={c.name}");
                return true;
            }
            catch (Exception e)
            {
                Plugin.L.LogInfo($"[PIN] phone {why}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Pins queued sighting places onto the case currently shown on the board, only once no
        /// dialog is open, so nothing is pinned mid-conversation.
        /// </summary>
        static void Sightings(CasePanelController panel)
        {
            if (SightingProbe.Heard.Count == 0) return;
            // Returning here leaves the queue intact for a later scan; the same holds when there
            // is no active case.
            try { if (InteractionController.Instance != null && InteractionController.Instance.dialogMode) return; } catch { }
            Case c = panel.activeCase;
            if (c == null) return;
            List<NewGameLocation> locs;
            // The queue is copied and cleared under its lock, and pinning happens outside the
            // lock.
            lock (SightingProbe.Heard) { locs = new List<NewGameLocation>(SightingProbe.Heard); SightingProbe.Heard.Clear(); }
            foreach (var loc in locs) PinNamedLocation(panel, c, loc, "sighting");
        }

        // While the murderer's clean-up call is playing, pin the place
        // CleanUpWords heard onto the murder case, and once.
        static string _toldCleanUp;
        /// <summary>
        /// Pins CleanUpWords.Heard only while the cover-up call's message is about to play or is
        /// playing, and only when murder cases are enabled.
        /// </summary>
        static void CleanUpCall(CasePanelController panel)
        {
            MurderController mc = MurderController.Instance;
            if (mc == null || !Plugin.IncludeMurder.Value) return;

            var call = mc.coverUpCall;
            if (call == null) return;
            var st = call.state;
            if (st != TelephoneController.CallState.OnCallMessageAboutToPlay
                && st != TelephoneController.CallState.OnCallMessagePlaying) return;

            var loc = CleanUpWords.Heard;
            if (loc == null) return;

            // Falls back to the first murder case on the panel when the controller has no current
            // case.
            Case c = mc.currentActiveCase;
            if (c == null && panel.activeCases != null)
                for (int i = 0; i < panel.activeCases.Count; i++)
                {
                    var k = panel.activeCases[i];
                    if (k != null && k.caseType == Case.CaseType.Murder) { c = k; break; }
                }
            if (loc == null || c == null) return;

            // Already pinned: say so once.
            if (Once.Contains(c.name + ":loc:" + loc.name))
            {
                // Remembering the last reported name stops this line repeating every second while
                // the call plays.
                if (_toldCleanUp != loc.name) { _toldCleanUp = loc.name; Plugin.L.LogInfo($"[PIN] clean-up call place {loc.name} was already pinned to {c.name}"); }
                return;
            }
            PinNamedLocation(panel, c, loc, "clean-up call");
        }
    }

    // Logs what a questioned citizen says about a sighting and collects the
    // places named shortly afterwards, to be pinned once the conversation ends.
    [HarmonyLib.HarmonyPatch]
    public static class SightingProbe
    {
        /// <summary>
        /// The person last asked about, and where they were seen, as set by the RevealSighting
        /// prefixes and read by Truth.
        /// </summary>
        static Human asked;
        static string seenAt;
        /// <summary>
        /// Word budget since the last Arm: words++ &gt; 40 compares the old value, so 41 words (0
        /// to 40) pass per question.
        /// </summary>
        static int words;
        static readonly HashSet<string> Seen = new HashSet<string>();
        /// <summary>
        /// Word accepts words only while unscaledTime is at or below this value.
        /// </summary>
        internal static float ArmedUntil = -1f;
        /// <summary>
        /// Locked on itself while Word adds to it and while Pinner.Sightings drains it.
        /// </summary>
        internal static readonly List<NewGameLocation> Heard = new List<NewGameLocation>();

        /// <summary>
        /// The parameter types select the five-argument overload of RevealSighting.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Human), nameof(Human.RevealSighting), new[] { typeof(Human), typeof(bool), typeof(bool), typeof(SpeechController), typeof(bool) })]
        [HarmonyLib.HarmonyPrefix]
        static void Ask(Human __instance, Human prospectCitizen, bool allowCalls, bool allowSounds)
        {
            // Arming before the method runs catches the words it resolves. seenAt is cleared
            // because this overload carries no sighting.
            try { Arm(); asked = prospectCitizen; seenAt = null; Find($"[SIGHT] ask: {Name(__instance)} about {Name(prospectCitizen)} (calls={allowCalls}, sounds={allowSounds})"); }
            catch { }
        }

        [HarmonyLib.HarmonyPatch(typeof(Human), nameof(Human.RevealSighting), new[] { typeof(Human), typeof(Human.Sighting), typeof(SpeechController) })]
        [HarmonyLib.HarmonyPrefix]
        static void Reveal(Human __instance, Human prospectCitizen, Human.Sighting sighting)
        {
            try
            {
                Arm();
                asked = prospectCitizen;
                seenAt = null;
                // Runs before the null check. With a null sighting, the inner catch absorbs the
                // error and seenAt stays null.
                try { seenAt = Node(sighting.node)?.gameLocation?.name; } catch { }
                if (sighting == null) { Find($"[SIGHT] {Name(__instance)} about {Name(prospectCitizen)}: no sighting"); return; }
                float age = 0;
                // Logged in hours, as game time minus the sighting's time; it stays 0 if either
                // value cannot be read.
                try { age = SessionData.Instance.gameTime - sighting.time; } catch { }
                Find($"[SIGHT] {Name(__instance)} saw {Name(prospectCitizen)} {age:0.00} h ago, mov={sighting.mov} run={sighting.run} phone={sighting.phone} poi={sighting.poi} sound={sighting.sound} exp={sighting.exp}"
                    + $" | at {Where(sighting.node)} | heading {Where(sighting.dest)}");
            }
            catch (Exception e) { Plugin.L.LogInfo($"[SIGHT] reveal: {e.Message}"); }
        }

        // Every word resolved shortly after a question is logged; a place is
        // checked against what is known and queued for pinning.
        [HarmonyLib.HarmonyPatch(typeof(Strings), nameof(Strings.GetContainedValue))]
        [HarmonyLib.HarmonyPostfix]
        static void Word(string withinScope, string newValue, Il2CppSystem.Object inputObject)
        {
            // Example: armed at t=10, words resolved until t=13 are handled, up to the word
            // budget.
            if (Time.unscaledTime > ArmedUntil || words++ > 40) return;
            try
            {
                string saw = "-";
                if (inputObject != null)
                {
                    var l = inputObject.TryCast<NewGameLocation>();
                    var h = inputObject.TryCast<Human>();
                    saw = l != null ? "location " + Describe(l) : h != null ? "person " + Name(h) : inputObject.GetIl2CppType().Name;
                }
                Find($"[SIGHT] word {withinScope}.{newValue} -> {saw}");
                // Truth only logs a verdict; it does not affect what is queued.
                Truth(inputObject?.TryCast<NewGameLocation>());

                var loc = inputObject?.TryCast<NewGameLocation>();
                if (loc != null && Plugin.PinSightings.Value)
                {
                    lock (Heard)
                    {
                        // A place already waiting in the queue is not added twice.
                        if (!Heard.Contains(loc)) Heard.Add(loc);
                    }
                }
            }
            catch { }
        }

        // Compares a named place with where the sighting was, the person's
        // home and their workplace.
        static void Truth(NewGameLocation said)
        {
            // Needs both the named place and the person asked about; otherwise there is nothing to
            // compare.
            if (said == null || asked == null) return;
            string n = said.name;
            string home = ""; string work = "";
            try { home = asked.home != null ? asked.home.name : ""; } catch { }
            try { var e = asked.job?.employer; if (e != null) work = e.placeOfBusiness != null ? e.placeOfBusiness.name : (e.address != null ? e.address.name : ""); } catch { }
            bool street = false; try { street = said.thisAsStreet != null; } catch { }
            // A street is compared with the sighting's place when that is known. Otherwise the
            // name is checked against home, then work. Example: says "Main St" with seenAt "Main
            // St" gives "true".
            string verdict = street && seenAt != null
                ? (n == seenAt ? "true (where the sighting was)" : $"WRONG: the sighting was on {seenAt}")
                : n == home ? "true (their home)"
                : n == work ? "true (their workplace)"
                : street ? "no sighting to compare"
                : $"WRONG: home is {home}, work is {work}";
            Find($"[SIGHT] check: says '{n}' about {Name(asked)}: {verdict}");
        }


        /// <summary>
        /// Looks up the exact position first, then the position converted by RealPosToNode. There
        /// is no try here, so callers must catch.
        /// </summary>
        static NewNode Node(Vector3 node)
        {
            var map = PathFinder.Instance.nodeMap;
            NewNode n = null;
            if (map.TryGetValue(node, out n) && n != null) return n;
            if (map.TryGetValue(CityData.Instance.RealPosToNode(node), out n) && n != null) return n;
            return null;
        }

        /// <summary>
        /// Opens a 3-second window and resets the word budget for each question.
        /// </summary>
        static void Arm() { ArmedUntil = Time.unscaledTime + 3f; words = 0; }
        /// <summary>
        /// Falls back to the object's name if the citizen name cannot be read.
        /// </summary>
        static string Name(Human h) { if (h == null) return "?"; try { return h.GetCitizenName(); } catch { return h.name; } }

        static string Where(Vector3 node)
        {
            // A zero vector is treated as no position.
            if (node == Vector3.zero) return "nowhere";
            try
            {
                var map = PathFinder.Instance.nodeMap;
                NewNode n = null;
                if (!map.TryGetValue(node, out n) || n == null)
                {
                    var g = CityData.Instance.RealPosToNode(node);
                    if (!map.TryGetValue(g, out n) || n == null) return $"{node} (no node)";
                }
                var loc = n.gameLocation;
                string room = ""; try { if (n.room != null) room = $", room {n.room.name}"; } catch { }
                // The floor is the node coordinate's z.
                return $"{Describe(loc)}{room} floor {n.nodeCoord.z}";
            }
            catch (Exception e) { return $"{node} ({e.Message})"; }
        }

        static string Describe(NewGameLocation loc)
        {
            if (loc == null) return "no location";
            string kind = "place";
            try { if (loc.thisAsAddress != null) kind = "address"; else if (loc.thisAsStreet != null) kind = "street"; } catch { }
            string bld = ""; try { if (loc.building != null) bld = $" in {loc.building.name}"; } catch { }
            bool ev = false; try { ev = loc.evidenceEntry != null; } catch { }
            // "(no evidence)" marks places PinNamedLocation cannot pin, because it needs
            // evidenceEntry.
            return $"{kind} '{loc.name}'{bld}{(ev ? "" : " (no evidence)")}";
        }

        /// <summary>
        /// Every probe line goes to the log and is also recorded in Seen.
        /// </summary>
        static void Find(string line) { Plugin.L.LogInfo(line); Seen.Add(line); }
    }
}
