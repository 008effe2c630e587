namespace PromeiaSuit;

/// <summary>
/// Byte values index PromeiaExpressionProfiles, so the order must match its table.
/// </summary>
public enum PromeiaExpression : byte { Neutral, Frightened, Hurt, Happy, Surprised, VeryHappy, Dead }

public struct PromeiaExpressionRecord
{
    public ulong PlayerId, Owner; public byte Character; public PromeiaExpression Expression; public uint Revision;
}

/// <summary>
/// Plain fields, because the outfit network writes them by reference.
/// </summary>
public struct PromeiaOutfitRecord
{
    public ulong PlayerId, Owner; public byte Character, Mask; public uint Revision;
}
