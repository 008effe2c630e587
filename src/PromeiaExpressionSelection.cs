/*
 * Picks one expression per call from a context and two timers, and holds the fixed blend-shape
 * profiles for each expression. Choose ranks the cases in this order: Dead, then Hurt, then
 * Frightened when unsafe, then a pickup reaction, then Happy while dancing, then Neutral. Hurt
 * covers a critical state or the 2 after Damage. The pickup reaction lasts 3.5 after a pickup
 * worth more than 100. Each profile pairs an "expr_"-prefixed shape name with a weight and the eye
 * or mouth flag that the mixer reads.
 */
namespace PromeiaSuit;

public struct PromeiaExpressionContext
{
    public bool Dead, Critical, EnemyNear, Fear, Chased, Dancing;
    public bool Unsafe { get { return EnemyNear || Fear || Chased; } }
}

public sealed class PromeiaExpressionSelection
{
    /// <summary>
    /// A value of -1 makes both timers count as expired for any now of -1 or more.
    /// </summary>
    double hurtUntil = -1; double treasureUntil = -1; bool surprised = true; int pickups;
    public void Damage(double now) { hurtUntil = now + 2; }
    public void PickedUp(int value, double now)
    {
        if (value <= 100) return;
        // The comparison uses the count before the increment. The first, third and so on large
        // pickups therefore give Surprised, and the second, fourth and so on give VeryHappy.
        treasureUntil = now + 3.5; surprised = pickups++ % 2 == 0;
    }
    public void Reset() { hurtUntil = treasureUntil = -1; pickups = 0; surprised = true; }
    public PromeiaExpression Choose(PromeiaExpressionContext c, double now)
    {
        if (c.Dead) return PromeiaExpression.Dead;
        if (c.Critical || now < hurtUntil) return PromeiaExpression.Hurt;
        if (c.Unsafe) return PromeiaExpression.Frightened;
        if (now < treasureUntil) return surprised ? PromeiaExpression.Surprised : PromeiaExpression.VeryHappy;
        if (c.Dancing) return PromeiaExpression.Happy;
        return PromeiaExpression.Neutral;
    }
}

public struct PromeiaExpressionWeight
{
    public string Shape; public float Weight; public bool Eyes, Mouth;
    public PromeiaExpressionWeight(string shape, float weight, bool eyes = false, bool mouth = false)
    { Shape = "expr_" + shape; Weight = weight; Eyes = eyes; Mouth = mouth; }
}

public static class PromeiaExpressionProfiles
{
    /// <summary>
    /// B sets no flag, E marks an eye shape and M marks a mouth shape.
    /// </summary>
    static PromeiaExpressionWeight B(string shape, float weight) { return new PromeiaExpressionWeight(shape, weight); }
    static PromeiaExpressionWeight E(string shape, float weight) { return new PromeiaExpressionWeight(shape, weight, true); }
    static PromeiaExpressionWeight M(string shape, float weight) { return new PromeiaExpressionWeight(shape, weight, false, true); }
    static readonly PromeiaExpressionWeight[][] profiles = new PromeiaExpressionWeight[][] {
        new PromeiaExpressionWeight[0],
        new PromeiaExpressionWeight[]{B("worry",.75f),B("brow_up",.25f),E("surprise",.85f),M("triangle",.6f)},
        new PromeiaExpressionWeight[]{B("worry",.85f),B("serious",.25f),E("focus",.45f),M("clench",.8f)},
        new PromeiaExpressionWeight[]{B("happy_brows",.45f),E("smile_eyes",.65f),M("smile",.85f)},
        new PromeiaExpressionWeight[]{B("brow_up",.65f),E("surprise",.9f),M("o",.65f)},
        new PromeiaExpressionWeight[]{B("happy_brows",.65f),E("smile_eyes",.85f),M("laugh",.85f)},
        new PromeiaExpressionWeight[]{B("worry",.7f),M("clench",.55f)}
    };
    /// <summary>
    /// The rows are indexed by the expression's byte value, so their order must follow the enum. A
    /// value past the last row throws IndexOutOfRangeException.
    /// </summary>
    public static PromeiaExpressionWeight[] Weights(PromeiaExpression state) { return profiles[(byte)state]; }
}
