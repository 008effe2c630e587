/*
 * Holds a face on the Dead expression, and keeps per-player expression records sent over the
 * network. PromeiaDeathFace builds a mixer from its own object when it has none. It then forces
 * Dead at full strength every LateUpdate. PromeiaExpressionStore accepts a record only from its
 * owner and refuses stale revisions. It stamps each record with its arrival time, and TryGet and
 * Snapshot ignore any record more than 5 past that time or dated after now.
 */
namespace PromeiaSuit;
using System;
using System.Collections.Generic;
using UnityEngine;

[DefaultExecutionOrder(280)]
public sealed class PromeiaDeathFace : MonoBehaviour
{
    PromeiaExpressionMixer mixer;
    public void Initialize() { mixer = new PromeiaExpressionMixer(gameObject); mixer.Step(PromeiaExpression.Dead, 0f, true); }
    void LateUpdate() { if (mixer == null) Initialize(); mixer.Step(PromeiaExpression.Dead, 0f, true); }
}
public sealed class PromeiaExpressionStore
{
    sealed class Entry { public PromeiaExpressionRecord Record; public double At; }
    readonly Dictionary<ulong,Entry> records = new Dictionary<ulong,Entry>();
    public bool Accept(ulong sender, ulong actualOwner, PromeiaExpressionRecord value, double now)
    {
        // Rejected unless the sender is the real owner and the record names that owner, with a
        // character index in range and an expression value of at most Dead, the last one.
        if (sender != actualOwner || value.Owner != actualOwner || value.Character >= PromeiaOutfitProtocol.Characters.Length || value.Expression > PromeiaExpression.Dead || double.IsNaN(now) || double.IsInfinity(now)) return false;
        Entry old;
        // This check applies only when the stored record has the same owner; a record from another
        // owner is overwritten. An older revision is refused, as is an equal revision with a
        // changed character or expression. An identical resend is accepted and refreshes the
        // timestamp.
        if (records.TryGetValue(value.PlayerId, out old) && old.Record.Owner == actualOwner && (value.Revision < old.Record.Revision || (value.Revision == old.Record.Revision && (value.Character != old.Record.Character || value.Expression != old.Record.Expression)))) return false;
        records[value.PlayerId] = new Entry { Record = value, At = now }; return true;
    }
    public bool TryGet(ulong id,double now,out PromeiaExpressionRecord value)
    {
        // A now earlier than the stored time counts as missing, just like an entry older than 5.
        value = default(PromeiaExpressionRecord); Entry e; if (!records.TryGetValue(id,out e) || now-e.At>5 || now<e.At) return false; value=e.Record; return true;
    }
    /// <summary>
    /// Counting continues only from a record owned by the same owner: a stored revision 7 yields 8.
    /// Otherwise it starts at 1.
    /// </summary>
    public uint NextRevision(ulong id, ulong owner) { Entry e; return records.TryGetValue(id, out e) && e.Record.Owner == owner ? e.Record.Revision + 1 : 1; }
    public PromeiaExpressionRecord[] Snapshot(double now)
    {
        List<PromeiaExpressionRecord> values = new List<PromeiaExpressionRecord>();
        foreach (Entry e in records.Values) if (now >= e.At && now-e.At <= 5) values.Add(e.Record);
        // Sorting by PlayerId gives the same order for the same contents, whatever order the
        // dictionary holds them in.
        values.Sort(delegate(PromeiaExpressionRecord a, PromeiaExpressionRecord b) { return a.PlayerId.CompareTo(b.PlayerId); });
        return values.ToArray();
    }
    public void RemoveOwner(ulong owner)
    {
        List<ulong> old = new List<ulong>();
        // Keys are collected first because a Dictionary cannot be changed while it is being
        // enumerated.
        foreach (KeyValuePair<ulong,Entry> e in records) if (e.Value.Record.Owner == owner) old.Add(e.Key);
        foreach (ulong id in old) records.Remove(id);
    }
    public void Clear() { records.Clear(); }
}
