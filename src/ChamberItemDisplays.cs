/*
 * Overwrites the body's item display placements with those from an embedded JSON export, and
 * records every parented-prefab rule for the anchor file. ReadExport parses ChamberBodyIDRS.json
 * into exported rules grouped by name. Apply walks each key asset group of Rules and pairs its
 * rules with the export by order. Where the prefab GUIDs agree, it overwrites the child, position,
 * angles and scale, and converts them when the anchor file defines a change of frame for that
 * child. All records go out in one WriteItems call. Rules has to be assigned before Apply is
 * called, or Apply does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace ChamberMod
{
    internal static class ChamberItemDisplays
    {
        /// <summary>
        /// Apply edits the rule arrays of this set in place.
        /// </summary>
        internal static ItemDisplayRuleSet Rules;

        [Serializable]
        class ExportRule
        {
            public string guid;
            public string childName;
            public Vector3 localPos;
            public Vector3 localAngles;
            public Vector3 localScale;
            public int ruleType;
        }
        [Serializable]
        class ExportGroup
        {
            public string name;
            public List<ExportRule> rules;
        }
        [Serializable]
        class Export
        {
            public List<ExportGroup> itemGroups;
            public List<ExportGroup> equipmentGroups;
        }

        // the placement export keyed by group name, parented-prefab rules only
        static Dictionary<string, ExportRule[]> ReadExport()
        {
            var result = new Dictionary<string, ExportRule[]>();
            // JsonUtility fills the Serializable classes above by matching their field names.
            using (var stream = typeof(ChamberItemDisplays).Assembly.GetManifestResourceStream("ChamberBodyIDRS.json"))
            using (var reader = new StreamReader(stream))
            {
                var export = JsonUtility.FromJson<Export>(reader.ReadToEnd());
                // If an item group and an equipment group share a name, the one read later
                // replaces the earlier one.
                foreach (var g in export.itemGroups.Concat(export.equipmentGroups))
                    result[g.name] = g.rules.Where(r => r.ruleType == 0).ToArray();
            }
            return result;
        }

        internal static void Apply(ManualLogSource log)
        {
            if (!Rules || Rules.keyAssetRuleGroups == null) return;
            float t0 = Time.realtimeSinceStartup;
            var placements = ReadExport();

            int placed = 0, unmatched = 0;
            var boxes = new ChamberAnchorFile.ItemData();
            foreach (var group in Rules.keyAssetRuleGroups)
            {
                var rules = group.displayRuleGroup.rules;
                string key = group.keyAsset ? group.keyAsset.name : null;
                if (rules == null || key == null) continue;
                // When no export group matches the key, export stays null, and every rule is still
                // recorded with placed false.
                placements.TryGetValue(key, out var export);
                int e = 0;
                for (int i = 0; i < rules.Length; i++)
                {
                    if (rules[i].ruleType != ItemDisplayRuleType.ParentedPrefab) continue;
                    // Pairing goes by position among parented-prefab rules only: the second such
                    // rule takes export[1], and rules beyond the export's length get no placement.
                    var hit = export != null && e < export.Length ? export[e] : null;
                    // The counter advances even when a hit is rejected, so later rules keep their
                    // pairing.
                    e++;
                    // a match also has to be the same prefab, or the placement belongs to another one
                    if (hit != null && !string.IsNullOrEmpty(hit.guid) && rules[i].followerPrefabAddress != null
                        && !string.IsNullOrEmpty(rules[i].followerPrefabAddress.AssetGUID) && rules[i].followerPrefabAddress.AssetGUID != hit.guid)
                    { hit = null; unmatched++; }
                    int slot = i;
                    // Taken before the overwrite, so Record can report the values from before and
                    // after.
                    var original = rules[i];
                    void Record()
                    {
                        var rule = rules[slot];
                        // Without prefab bounds, a 0.2 m cube at the origin stands in.
                        var b = ChamberAnchorFile.PrefabBounds(rule.followerPrefab) ?? new Bounds(Vector3.zero, Vector3.one * 0.2f);
                        var rot = Quaternion.Euler(rule.localAngles);
                        // The shown name comes from the item's or equipment's name token when the
                        // key asset is one of those; otherwise it is the group key.
                        string token = (group.keyAsset as ItemDef)?.nameToken ?? (group.keyAsset as EquipmentDef)?.nameToken;
                        boxes.items.Add(new ChamberAnchorFile.ItemBox
                        {
                            item = key, name = token != null ? Language.GetString(token) : key, child = rule.childName,
                            pos = rule.localPos, forward = rot * Vector3.forward, up = rot * Vector3.up,
                            scale = rule.localScale, center = b.center, size = b.size, placed = hit != null,
                            origChild = original.childName, origPos = original.localPos, origScale = original.localScale,
                            origForward = Quaternion.Euler(original.localAngles) * Vector3.forward,
                            origUp = Quaternion.Euler(original.localAngles) * Vector3.up
                        });
                    }
                    if (hit != null)
                    {
                        rules[i].childName = hit.childName;
                        rules[i].localPos = hit.localPos;
                        rules[i].localAngles = hit.localAngles;
                        rules[i].localScale = hit.localScale;
                        // children with a change of frame in the anchor file are converted into it
                        if (ChamberAnchorFile.Change.TryGetValue(hit.childName, out var change))
                            ChamberAnchorFile.Convert(change, ref rules[i].localPos, ref rules[i].localAngles, ref rules[i].localScale);
                        placed++;
                    }
                    Record();
                }
            }
            // A single file is written that covers every group processed in this call.
            ChamberAnchorFile.WriteItems(boxes, log);
            log.LogInfo($"[Chamber] item displays: {placed} from the placement export, {unmatched} skipped (other prefab); " +
                        $"{Time.realtimeSinceStartup - t0:F2} s, game loaded at {Time.realtimeSinceStartup:F1} s after start");
        }
    }
}
