/*
 * Stores outfit records per player id and character byte, and decides which incoming records
 * replace stored ones. Accept first asks PromeiaOutfitProtocol whether the sender may set that
 * record, then rejects updates from the same owner that are older or conflict at the same
 * revision. Snapshot returns every record in a fixed order. RemoveOwner drops all records of one
 * owner and any players left empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PromeiaSuit
{
    public sealed class PromeiaOutfitStore
    {
        readonly Dictionary<ulong, Dictionary<byte, PromeiaOutfitRecord>> states = new Dictionary<ulong, Dictionary<byte, PromeiaOutfitRecord>>();

        public bool TryGet(ulong player, byte character, out PromeiaOutfitRecord record)
        {
            // On a miss the out value is the type's default.
            record = default(PromeiaOutfitRecord);
            return states.TryGetValue(player, out Dictionary<byte, PromeiaOutfitRecord> characters)
                   && characters.TryGetValue(character, out record);
        }

        public byte Mask(ulong player, string character, byte fallback = 0)
        {
            int index = PromeiaOutfitProtocol.CharacterIndex(character);
            // An unknown character name, which gives a negative index, or a missing record returns
            // fallback.
            return index >= 0 && TryGet(player, (byte)index, out PromeiaOutfitRecord record)
                ? record.Mask : fallback;
        }

        public bool Accept(ulong sender, ulong owner, PromeiaOutfitRecord record)
        {
            if (!PromeiaOutfitProtocol.Authorized(sender, owner, record.Character, record.Mask))
                return false;
            // Only records from the stored owner can be refused. For example, with revision 5 and
            // mask 3 stored, revision 5 with mask 3 is accepted again, revision 5 with mask 4 or
            // any revision 4 is refused, and revision 6 replaces it. A different owner always
            // replaces.
            if (TryGet(record.PlayerId, record.Character, out PromeiaOutfitRecord current)
                && current.Owner == owner
                && (current.Revision > record.Revision
                    || (current.Revision == record.Revision && current.Mask != record.Mask)))
                return false;
            // The stored owner comes from the owner argument, whatever the record held.
            record.Owner = owner;
            if (!states.TryGetValue(record.PlayerId, out Dictionary<byte, PromeiaOutfitRecord> characters))
            {
                characters = new Dictionary<byte, PromeiaOutfitRecord>();
                states.Add(record.PlayerId, characters);
            }
            characters[record.Character] = record;
            return true;
        }

        public PromeiaOutfitRecord[] Snapshot()
        {
            var all = new List<PromeiaOutfitRecord>();
            foreach (var person in states.Values)
                foreach (var item in person.Values)
                    all.Add(item);
            // Sorted by player id and then by character, so equal contents always give the same
            // array order.
            all.Sort((a, b) => a.PlayerId == b.PlayerId ? a.Character.CompareTo(b.Character) : a.PlayerId.CompareTo(b.PlayerId));
            return all.ToArray();
        }

        public void RemoveOwner(ulong owner)
        {
            // The key lists are copied because the dictionaries are modified inside the loops.
            foreach (ulong player in new List<ulong>(states.Keys))
            {
                Dictionary<byte, PromeiaOutfitRecord> characters = states[player];
                foreach (byte character in new List<byte>(characters.Keys))
                    if (characters[character].Owner == owner) characters.Remove(character);
                // A player with no records left is removed so Snapshot and lookups don't see empty
                // entries.
                if (characters.Count == 0) states.Remove(player);
            }
        }

        public void Clear() { states.Clear(); }
    }
}
