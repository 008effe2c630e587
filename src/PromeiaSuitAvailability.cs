/*
 * Makes sure each name in Plugin.Names has an entry in the game's unlockable list before
 * StartOfRound.Start runs. Missing entries are cloned from an already unlocked suit and given a
 * solid-colour texture. Harmony ordering puts this prefix after one suit plugin and before the
 * listed suit menu plugins.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace PromeiaSuit
{
    public static class PromeiaSuitAvailability
    {
        public static void Install(Harmony harmony)
        {
            var start = AccessTools.Method(typeof(StartOfRound), "Start");
            // The exception propagates out of Plugin.Awake, which stops the later patches and
            // asset loading.
            if (start == null)
                throw new MissingMethodException(typeof(StartOfRound).FullName, "Start");
            harmony.Patch(start,
                new HarmonyMethod(typeof(PromeiaSuitAvailability), nameof(BeforeStart))
                {
                    priority = 200,
                    after = new[] { "x753.More_Suits" },
                    before = new[] { "com.github.darmuh.suitsTerminal", "darmuh.suitsTerminal", "TooManySuits" }
                });
        }

        static void BeforeStart(StartOfRound __instance)
        {
            // Failures while building the list are logged instead of breaking the round start.
            try
            {
                var count = Ensure(__instance.unlockablesList.unlockables);
                Debug.Log($"[hololive 5th Generation (Promeia)] Suit list ready: all four Promeia suits available; added {count} missing entries.");
            }
            catch (Exception exception)
            { Debug.LogError("[hololive 5th Generation (Promeia)] Could not add suits to the game list: " + exception); }
        }

        public static int Ensure(List<UnlockableItem> suits)
        {
            if (suits == null) throw new ArgumentNullException(nameof(suits));
            // Names are compared case-insensitively. Names already present are left unchanged, and
            // 0 is returned when none are missing.
            var missing = Plugin.Names.Where(name => !suits.Any(s =>
                s != null && string.Equals(s.unlockableName, name,
                    StringComparison.OrdinalIgnoreCase))).ToArray();
            if (missing.Length == 0) return 0;
            // The template is the first unlocked suit that has a material and whose unlockableType
            // is not 753.
            var template = suits.FirstOrDefault(s => s != null && s.suitMaterial != null && s.alreadyUnlocked && s.unlockableType != 753);
            if (template == null)
                throw new InvalidOperationException("The default unlocked suit material is unavailable.");
            // A JSON round trip produces a separate UnlockableItem carrying the template's
            // serialized fields.
            var json = JsonUtility.ToJson(template);
            var colors = new[]
            {
                new Color32(255, 165, 58, 255),
                new Color32(246, 73, 94, 255),
                new Color32(174, 184, 185, 255),
                new Color32(112, 186, 241, 255)
            };
            foreach (var name in missing)
            {
                var clone = JsonUtility.FromJson<UnlockableItem>(json);
                // The colour is chosen by the name's position in Plugin.Names, so that index must
                // stay below the number of colours.
                var color = (Color)colors[Array.IndexOf(Plugin.Names, name)];
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.name = name + " suit texture";
                texture.SetPixels(new[] { color, color, color, color });
                // Applying with makeNoLongerReadable true uploads the 2x2 texture and frees its
                // CPU copy.
                texture.Apply(false, true);
                clone.suitMaterial = new Material(template.suitMaterial);
                clone.suitMaterial.name = name + " suit material";
                clone.suitMaterial.mainTexture = texture;
                clone.unlockableName = name;
                clone.alreadyUnlocked = true;
                clone.hasBeenUnlockedByPlayer = true;
                clone.hasBeenMoved = false;
                clone.placedPosition = Vector3.zero;
                clone.placedRotation = Vector3.zero;
                // The first entry with type 753 is overwritten; if there is none, the clone is
                // appended. Clones copy the template's type, so a later name takes the next such
                // entry.
                var existing = suits.FindIndex(s => s != null && s.unlockableType == 753);
                if (existing >= 0) suits[existing] = clone; else suits.Add(clone);
            }
            return missing.Length;
        }
    }
}
