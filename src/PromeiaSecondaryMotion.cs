/*
 * Drives spring-like secondary motion on a configured list of bones, writing their local poses
 * every LateUpdate. Step accumulates frame time and runs fixed 1/60 s SimulateTick passes, which
 * move each node's simulated tip point, push it out of capsule contacts, limit its angles and turn
 * that into a bone rotation or a clamped translation. Between ticks, Step blends each node's
 * previous and current tick results by the leftover time, then reapplies per-node and whole-chain
 * cone limits. Initialize must run before any of this. It captures the rest pose, per-contact
 * radii, contact poses and anchor chains, and it reruns only when the nodes or contacts arrays are
 * replaced. Optional rotation sources shift each node's rest pose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PromeiaSuit
{
    /// <summary>
    /// Unity runs higher execution orders later, so this LateUpdate writes bone poses after scripts
    /// at the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public class PromeiaSecondaryMotion : MonoBehaviour
    {
        /// <summary>
        /// One simulated bone: its serialized tuning plus the non-serialized state that the
        /// simulation rebuilds at runtime.
        /// </summary>
        [Serializable]
        public class Node
        {
            public Transform bone;
            public Transform anchor;
            /// <summary>
            /// Offset in the bone's local space whose world position is the simulated tip. The
            /// bone's length is the distance from its origin to this point, and bones shorter than
            /// 1e-4 are skipped each tick.
            /// </summary>
            public Vector3 tip;
            /// <summary>
            /// Clamped to 0.03–0.65 when used. It is the share of velocity taken from the bone
            /// origin's motion, and the rest comes from the tip's own inertia.
            /// </summary>
            public float damping = 0.12f;
            /// <summary>
            /// Rotation nodes treat 0 or less as a category default (2→145, 3→240, 0→75, otherwise
            /// 150). Translation nodes use the raw value, so 0 or less gives them no spring.
            /// </summary>
            public float stiffness;
            /// <summary>
            /// Degrees the tip may turn away from its rest direction per tick, also used to cap
            /// interpolation. A value of 0 or less uses the category default (2→9, 3→8, 0→55,
            /// otherwise 20).
            /// </summary>
            public float maxAngle;
            /// <summary>
            /// Positive values enable the anchor cone: the most degrees the tip direction may stray
            /// from the direction recorded in the anchor's space.
            /// </summary>
            public float maxChainAngle;
            /// <summary>
            /// Chooses default stiffness, gravity and angle. Category 2 also skips all collision,
            /// and category 3 ignores contacts flagged as arm.
            /// </summary>
            public int category;
            /// <summary>
            /// Mode 1 shrinks each contact radius at initialization to 0.002 less than the rest
            /// distance, so the rest pose starts outside the contact. Mode 2 skips collision
            /// entirely.
            /// </summary>
            public int collisionMode;
            public Transform rotationSource;
            public float rotationWeight;
            /// <summary>
            /// Source local rotation that counts as zero offset; EffectiveRest measures the
            /// source's delta from this.
            /// </summary>
            public Quaternion rotationSourceRestRotation = Quaternion.identity;
            /// <summary>
            /// Current and previous tick results, kept as a pair so Step can interpolate between
            /// them by the leftover tick fraction.
            /// </summary>
            [NonSerialized] public Quaternion simulatedRotation;
            [NonSerialized] public Quaternion previousRotation;
            /// <summary>
            /// The effective rest in force at the current and previous tick, so source-driven nodes
            /// can interpolate their offset relative to a moving rest.
            /// </summary>
            [NonSerialized] public Quaternion simulatedAuthoredRest;
            [NonSerialized] public Quaternion previousAuthoredRest;
            public bool translationOnly;
            public Vector3 translationMin;
            public Vector3 translationMax;
            /// <summary>
            /// Space in which translationMin/Max clamp the translation. The clamped result is
            /// rotated back into the parent's local space.
            /// </summary>
            public Quaternion translationFrame = Quaternion.identity;
            [NonSerialized] public Vector3 simulatedTranslation;
            [NonSerialized] public Vector3 previousTranslation;
            public float radius = 0.008f;
            /// <summary>
            /// Negative values pick a category default for rotation nodes (2→0.1, 3→0.12, 0→1,
            /// otherwise 0.4). Translation nodes clamp the value to 0 or more.
            /// </summary>
            public float gravityMultiplier = -1f;
            /// <summary>
            /// Captured from the bone only while ready is false, so later re-initialization keeps
            /// the first captured rest pose.
            /// </summary>
            [NonSerialized] public Quaternion restRotation;
            [NonSerialized] public Vector3 restPosition;
            /// <summary>
            /// Verlet pair in world space: point is the current tip position, and point minus
            /// previous is the carried velocity.
            /// </summary>
            [NonSerialized] public Vector3 point;
            [NonSerialized] public Vector3 previous;
            /// <summary>
            /// World position of the bone origin at the last tick; its change feeds root motion
            /// into the velocity.
            /// </summary>
            [NonSerialized] public Vector3 previousStart;
            /// <summary>
            /// Rest tip direction in the anchor's local space, normalized; zero when there is no
            /// anchor.
            /// </summary>
            [NonSerialized] public Vector3 anchorDirection;
            [NonSerialized] public Vector3 effectiveAnchorDirection;
            /// <summary>
            /// One unscaled collision radius per entry in contacts, indexed in step with that
            /// array.
            /// </summary>
            [NonSerialized] public float[] contactRadii;
            [NonSerialized] public bool ready;
            [NonSerialized] public bool usesEffectiveAnchor;
        }

        /// <summary>
        /// A capsule segment from a to b with the given radius. Without b it is a sphere at a, and
        /// without a it is ignored.
        /// </summary>
        [Serializable]
        public class Contact
        {
            public Transform a;
            public Transform b;
            public float radius = 0.07f;
        }

        /// <summary>
        /// Matches nodes by two fixed bone names. Only these nodes are removed from the simulation
        /// while BreastPhysicsPaused is set.
        /// </summary>
        private static bool Breast(Node node)
        {
            return node != null && node.bone && (node.bone.name == "aux_181" || node.bone.name == "aux_186");
        }

        public bool BreastPhysicsPaused { get; private set; }

        /// <summary>
        /// Null nodes are always inactive. Nodes that Breast matches are inactive only while
        /// paused.
        /// </summary>
        public bool NodeActive(Node node)
        {
            return node != null && (!BreastPhysicsPaused || !Breast(node));
        }

        /// <summary>
        /// Changes of state only: a repeated value returns at once. Matching nodes that are ready
        /// are snapped to their effective rest, with velocity and offsets cleared, so pausing or
        /// resuming starts from rest without a jump.
        /// </summary>
        public void SetBreastPhysicsPaused(bool paused)
        {
            if (BreastPhysicsPaused == paused)
                return;
            Initialize();
            BreastPhysicsPaused = paused;
            foreach (Node node in nodes)
            {
                if (!Breast(node) || !node.ready)
                    continue;
                node.bone.localPosition = node.restPosition;
                node.bone.localRotation = EffectiveRest(node);
                node.point = node.previous = node.bone.TransformPoint(node.tip);
                node.previousStart = node.bone.position;
                node.simulatedTranslation = node.previousTranslation = Vector3.zero;
                node.simulatedRotation = node.previousRotation = node.simulatedAuthoredRest =
                    node.previousAuthoredRest = EffectiveRest(node);
            }
        }

        /// <summary>
        /// Counts every non-null node that NodeActive accepts, including nodes with no bone or not
        /// yet ready.
        /// </summary>
        public int SimulatedBones
        {
            get
            {
                int count = 0;
                foreach (Node node in nodes)
                    if (NodeActive(node))
                        count++;
                return count;
            }
        }

        /// <summary>
        /// Applies the weighted change of the source since its own rest on top of the bone's rest.
        /// For example, with weight 0.5 and a source turned 40° from its rest, the rest turns by
        /// 20° about the same local axis. SlerpUnclamped lets weights above 1 go past the full
        /// delta.
        /// </summary>
        private static Quaternion EffectiveRest(Node node)
        {
            if (!node.rotationSource)
                return node.restRotation;
            Quaternion delta = Quaternion.Inverse(node.rotationSourceRestRotation) * node.rotationSource.localRotation;
            return node.restRotation * Quaternion.SlerpUnclamped(Quaternion.identity, delta, node.rotationWeight);
        }

        public Quaternion EffectiveRestRotation(Node node) => EffectiveRest(node);

        /// <summary>
        /// Source-rooted chains use the direction re-measured against the effective rest. Other
        /// chains use the one captured at first initialization.
        /// </summary>
        private static Vector3 AnchorDirection(Node node)
        {
            return node.usesEffectiveAnchor ? node.effectiveAnchorDirection : node.anchorDirection;
        }

        public Vector3 EffectiveAnchorDirection(Node node) => AnchorDirection(node);

        /// <summary>
        /// Binds each grant to every node whose bone matches, and a later grant for the same bone
        /// overwrites an earlier one. Chains are rebuilt afterwards because whether a chain counts
        /// as source-rooted depends on rotationSource. A null array returns after Initialize
        /// without rebuilding.
        /// </summary>
        public void ConfigureSourceRotationGrants(PromeiaSourceRotationGrant.Grant[] grants)
        {
            Initialize();
            if (grants == null)
                return;
            foreach (PromeiaSourceRotationGrant.Grant grant in grants)
            {
                if (grant == null || !grant.Bone || !grant.Source)
                    continue;
                foreach (Node node in nodes)
                {
                    if (node.bone != grant.Bone)
                        continue;
                    node.rotationSource = grant.Source;
                    node.rotationWeight = grant.Weight;
                    node.rotationSourceRestRotation = grant.SourceRestRotation;
                    node.simulatedAuthoredRest = node.previousAuthoredRest = EffectiveRest(node);
                }
            }
            InitializeChains();
            RefreshEffectiveAnchors();
        }

        public void Initialize()
        {
            // Compared by reference, so replacing either array triggers a full re-initialization
            // while editing elements in place does not.
            if (initialized && initializedNodes == nodes && initializedContacts == contacts)
                return;
            renderers = GetComponentsInChildren<SkinnedMeshRenderer>();
            // Unlike the tick's scale, this uses lossyScale.y without an absolute value. The 0.01
            // floor keeps the division below from blowing up.
            float localScale = Mathf.Max(0.01f, transform.lossyScale.y);
            foreach (Node node in nodes)
            {
                if (!node.bone)
                    continue;
                if (!node.ready)
                {
                    node.restRotation = node.bone.localRotation;
                    node.restPosition = node.bone.localPosition;
                    node.anchorDirection = node.anchor ? node.anchor.InverseTransformDirection(node.bone.TransformVector(node.tip)).normalized : Vector3.zero;
                }
                node.simulatedRotation = node.previousRotation = node.restRotation;
                node.simulatedAuthoredRest = node.previousAuthoredRest = EffectiveRest(node);
                // Translation nodes simulate the bone origin itself; rotation nodes simulate the
                // tip point.
                Vector3 goal = node.translationOnly ? node.bone.position : node.bone.TransformPoint(node.tip);
                node.previous = goal;
                node.point = goal;
                node.simulatedTranslation = node.previousTranslation = Vector3.zero;
                node.previousStart = node.bone.position;
                node.contactRadii = new float[contacts.Length];
                for (int i = 0; i < contacts.Length; i++)
                {
                    Contact contact = contacts[i];
                    if (!contact.a)
                        continue;
                    float raw = contact.radius + node.radius;
                    Vector3 b = contact.b ? contact.b.position : contact.a.position;
                    // Distance from the rest tip to the contact segment, divided by scale so it
                    // matches the unscaled radii.
                    float restDistance = Vector3.Distance(node.point, Closest(node.point, contact.a.position, b)) / localScale;
                    // Example: contact radius 0.07 plus node radius 0.008 gives 0.078. In mode 1
                    // with a rest distance of 0.05, this becomes min(0.078, 0.048) = 0.048.
                    node.contactRadii[i] = node.collisionMode == 1 ? Mathf.Min(raw, Mathf.Max(0f, restDistance - 0.002f)) : raw;
                }
                node.ready = true;
            }
            lastOrigin = transform.position;
            initializedNodes = nodes;
            initializedContacts = contacts;
            initialized = true;
            // Runs after ready and the rest data are set, because contact poses and chains check
            // ready and NodeActive.
            InitializeContactPoses();
            InitializeChains();
            RefreshEffectiveAnchors();
        }

        /// <summary>
        /// Groups chain nodes into chains. From each node it walks up the parents while the parent
        /// is also a chain node with the same anchor, stopping at the anchor. The top bone reached
        /// becomes the group key. For example, bones A→B→C all anchored to X form one chain keyed
        /// by A, listed in the order of the nodes array. If any member has a rotationSource, the
        /// whole chain uses effective anchors.
        /// </summary>
        private void InitializeChains()
        {
            hasEffectiveAnchorChains = false;
            foreach (Node node in nodes)
                node.usesEffectiveAnchor = false;
            Dictionary<Transform, List<Node>> groups = new Dictionary<Transform, List<Node>>();
            List<Transform> parents = new List<Transform>();
            Dictionary<Transform, Node> byBone = new Dictionary<Transform, Node>();
            // Lookup of candidate chain nodes by bone, used to test whether a parent belongs to
            // the same chain.
            foreach (Node node in nodes)
                if (NodeActive(node) && node.ready && node.bone && node.anchor && node.maxChainAngle > 0f)
                    byBone[node.bone] = node;
            foreach (Node node in nodes)
            {
                // A zero tip has no direction to constrain, so such nodes join no chain.
                if (!NodeActive(node) || !node.ready || !node.bone || !node.anchor || node.maxChainAngle <= 0f || node.tip.sqrMagnitude <= 1e-12f)
                    continue;
                Transform root = node.bone;
                while (root.parent && root.parent != node.anchor && byBone.TryGetValue(root.parent, out Node parentNode) && parentNode.anchor == node.anchor)
                    root = root.parent;
                if (!groups.TryGetValue(root, out List<Node> group))
                {
                    group = new List<Node>();
                    groups.Add(root, group);
                    parents.Add(root);
                }
                group.Add(node);
            }
            chains = new ChainPose[parents.Count];
            for (int index = 0; index < chains.Length; index++)
            {
                Node[] chain = groups[parents[index]].ToArray();
                ChainPose pose = new ChainPose { nodes = chain, rotations = new Quaternion[chain.Length], coneCosines = new float[chain.Length] };
                bool sourceRooted = false;
                foreach (Node node in chain)
                    if (node.rotationSource)
                    {
                        sourceRooted = true;
                        break;
                    }
                for (int i = 0; i < chain.Length; i++)
                {
                    // The cone is widened by 0.01 degrees so a pose exactly at the limit still
                    // passes ChainValid after float round-off.
                    pose.coneCosines[i] = Mathf.Cos(Mathf.Max(0f, chain[i].maxChainAngle + 0.01f) * Mathf.Deg2Rad);
                    chain[i].usesEffectiveAnchor = sourceRooted;
                }
                hasEffectiveAnchorChains |= sourceRooted;
                chains[index] = pose;
            }
        }

        /// <summary>
        /// Poses every effective-anchor bone at its effective rest first, then measures directions.
        /// This order makes a child's direction reflect its parents at rest. It overwrites those
        /// bones' local pose, so callers must write the real pose afterwards.
        /// </summary>
        private void RefreshEffectiveAnchors()
        {
            if (!hasEffectiveAnchorChains)
                return;
            foreach (Node node in nodes)
                if (node.usesEffectiveAnchor && node.ready && node.bone)
                {
                    node.bone.localPosition = node.restPosition;
                    node.bone.localRotation = EffectiveRest(node);
                }
            // A moved parent can change a child's rest anchor direction; refresh only affected chains.
            foreach (Node node in nodes)
                if (node.usesEffectiveAnchor && node.ready && node.bone && node.anchor)
                    node.effectiveAnchorDirection = node.anchor.InverseTransformDirection(node.bone.TransformVector(node.tip)).normalized;
        }

        /// <summary>
        /// Fails as soon as any node's tip direction leaves its cone. Zero-length anchor or tip
        /// vectors pass.
        /// </summary>
        private static bool ChainValid(ChainPose chain)
        {
            for (int i = 0; i < chain.nodes.Length; i++)
            {
                Node node = chain.nodes[i];
                if (!node.bone || !node.anchor)
                    continue;
                Vector3 anchor = node.anchor.TransformDirection(AnchorDirection(node));
                Vector3 tip = node.bone.TransformVector(node.tip);
                if (anchor.sqrMagnitude > 1e-12f && tip.sqrMagnitude > 1e-12f && Vector3.Dot(anchor.normalized, tip.normalized) < chain.coneCosines[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Blend 0 poses the chain at effective rest, and blend 1 restores the rotations stored in
        /// the chain.
        /// </summary>
        private static void ApplyChain(ChainPose chain, float blend)
        {
            for (int i = 0; i < chain.nodes.Length; i++)
            {
                Node node = chain.nodes[i];
                if (node.bone)
                    node.bone.localRotation = Quaternion.Slerp(EffectiveRest(node), chain.rotations[i], blend);
            }
        }

        /// <summary>
        /// For every chain out of its cones, finds the largest blend toward effective rest that
        /// passes ChainValid. Twelve halvings give a resolution of 1/4096. The search keeps low at
        /// 0 if nothing passes, which leaves the chain at rest.
        /// </summary>
        private void ConstrainChains(bool simulation)
        {
            if (chains == null)
                return;
            foreach (ChainPose chain in chains)
            {
                if (ChainValid(chain))
                    continue;
                // The final, complete authored chain can bend beyond its individual
                // bone limits. Preserve the direction so the authored cone remains
                // animatable; failing that, fall back to authored rest/animation.
                for (int i = 0; i < chain.nodes.Length; i++)
                    chain.rotations[i] = chain.nodes[i].bone.localRotation;
                float low = 0f, high = 1f;
                for (int step = 0; step < 12; step++)
                {
                    float test = (low + high) * 0.5f;
                    ApplyChain(chain, test);
                    if (ChainValid(chain)) low = test; else high = test;
                }
                ApplyChain(chain, low);
                // Records the smallest blend used since Step reset it to 1.
                LastChainPoseBlend = Mathf.Min(LastChainPoseBlend, low);
                if (!simulation)
                    continue;
                // In a tick, point and previous shift by the same delta so the carried velocity
                // survives the correction. previousStart and simulatedRotation are synced to the
                // corrected bone.
                foreach (Node node in chain.nodes)
                {
                    Vector3 next = node.bone.TransformPoint(node.tip);
                    Vector3 delta = next - node.point;
                    node.point = next;
                    node.previous += delta;
                    node.previousStart = node.bone.position;
                    node.simulatedRotation = node.bone.localRotation;
                }
            }
        }

        /// <summary>
        /// Writes the raw captured rest, ignoring rotation sources, and leaves the simulation state
        /// untouched.
        /// </summary>
        public void PrepareForAvatarPose()
        {
            Initialize();
            foreach (Node node in nodes)
            {
                if (!node.ready || !node.bone) continue;
                node.bone.localRotation = node.restRotation;
                node.bone.localPosition = node.restPosition;
            }
        }

        private void RestoreEffectivePose()
        {
            foreach (Node node in nodes)
            {
                if (!node.ready || !node.bone) continue;
                node.bone.localPosition = node.restPosition;
                node.bone.localRotation = EffectiveRest(node);
            }
            RefreshEffectiveAnchors();
        }

        /// <summary>
        /// Setting point equal to previous zeroes the carried velocity, and clearing
        /// accumulatedTime discards any partial tick.
        /// </summary>
        public void ResetSimulation()
        {
            Initialize();
            RestoreEffectivePose();
            foreach (Node node in nodes)
            {
                if (!node.ready || !node.bone) continue;
                Vector3 goal = node.translationOnly ? node.bone.position : node.bone.TransformPoint(node.tip);
                node.point = node.previous = goal;
                node.simulatedTranslation = node.previousTranslation = Vector3.zero;
                node.previousStart = node.bone.position;
                node.simulatedRotation = node.previousRotation = node.simulatedAuthoredRest = node.previousAuthoredRest = EffectiveRest(node);
            }
            accumulatedTime = 0f;
            lastOrigin = transform.position;
        }

        public bool ForceVisible;
        /// <summary>
        /// True if any cached renderer is enabled and Unity reports it rendered by some camera. The
        /// renderer list is taken at Initialize, so renderers added later are not checked.
        /// </summary>
        private bool Visible()
        {
            if (ForceVisible) return true;
            if (renderers != null)
                foreach (SkinnedMeshRenderer renderer in renderers)
                    if (renderer && renderer.enabled && renderer.isVisible) return true;
            return false;
        }

        /// <summary>
        /// rotations holds a chain's pose from before the blend search, and coneCosines holds each
        /// node's cone limit as a dot-product threshold.
        /// </summary>
        private sealed class ChainPose
        {
            public Node[] nodes;
            public Quaternion[] rotations;
            public float[] coneCosines;
        }
        private ChainPose[] chains;
        private bool hasEffectiveAnchorChains;

        /// <summary>
        /// Per-contact data cached once per tick. Dynamic contacts sit under a simulated bone, so
        /// their live positions are read again for each node during the tick.
        /// </summary>
        private struct ContactPose
        {
            public Vector3 start;
            public Vector3 axis;
            public float lengthSquared;
            public bool active;
            public bool arm;
            public bool dynamic;
        }

        private ContactPose[] contactPoses;

        private void InitializeContactPoses()
        {
            contactPoses = new ContactPose[contacts.Length];
            for (int i = 0; i < contacts.Length; i++)
            {
                Contact contact = contacts[i];
                // Flags contacts whose a transform has a name starting with "arm.", which category
                // 3 nodes ignore.
                ContactPose pose = new ContactPose { active = contact.a, arm = contact.a && contact.a.name.StartsWith("arm.", StringComparison.Ordinal) };
                if (pose.active)
                    foreach (Node node in nodes)
                        if (NodeActive(node) && node.bone && (contact.a.IsChildOf(node.bone) || (contact.b && contact.b.IsChildOf(node.bone))))
                        {
                            pose.dynamic = true;
                            break;
                        }
                contactPoses[i] = pose;
            }
        }

        /// <summary>
        /// Refreshes the active flag and geometry each tick. The dynamic flag is set only by
        /// InitializeContactPoses.
        /// </summary>
        private void CacheContacts()
        {
            if (contactPoses == null)
                InitializeContactPoses();
            for (int index = 0; index < contacts.Length; index++)
            {
                Contact contact = contacts[index];
                ContactPose pose = contactPoses[index];
                pose.active = contact.a;
                if (pose.active)
                {
                    pose.start = contact.a.position;
                    pose.axis = (contact.b ? contact.b.position : pose.start) - pose.start;
                    pose.lengthSquared = Mathf.Max(pose.axis.sqrMagnitude, 1e-8f);
                }
                contactPoses[index] = pose;
            }
        }

        /// <summary>
        /// Nearest point on segment a–b. Example: a=(0,0,0), b=(0,2,0), p=(1,3,0) gives t=6/4,
        /// clamped to 1, so the result is (0,2,0). A degenerate segment returns a.
        /// </summary>
        private static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 axis = b - a;
            return a + axis * Mathf.Clamp01(Vector3.Dot(p - a, axis) / Mathf.Max(axis.sqrMagnitude, 1e-8f));
        }

        public void Step(float deltaTime, int frame)
        {
            Initialize();
            // LateUpdate and outside callers can both step in the same frame. Only the first call
            // for a frame number has any effect.
            if (frame == previousFrame) return;
            previousFrame = frame;
            LastChainPoseBlend = 1f;
            // Hidden characters reset once on the first hidden frame and then skip all work until
            // they show again.
            if (!Visible())
            {
                if (!suspended) ResetSimulation();
                suspended = true;
                return;
            }
            if (suspended) { ResetSimulation(); suspended = false; }
            // Invalid or zero frame times return after the visibility handling but before any
            // simulation.
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime <= 0f) return;
            // A jump of more than 2 units (squared distance over 4) or a frame longer than 0.2 s
            // resets instead of whipping the bones.
            if ((transform.position - lastOrigin).sqrMagnitude > 4f || deltaTime > 0.2f) ResetSimulation();
            lastOrigin = transform.position;
            RefreshEffectiveAnchors();
            // Capping input at 1/15 s limits a call to about 4 ticks. Example: 0.05 s runs 3
            // ticks, with the 1e-7 slack catching round-off at exact multiples, and leaves about 0
            // for the blend.
            accumulatedTime += Mathf.Min(deltaTime, 1f / 15f);
            while (accumulatedTime + 1e-7f >= Tick)
            {
                SimulateTick();
                accumulatedTime = Mathf.Max(0f, accumulatedTime - Tick);
            }
            // Fraction of a tick left over; the shown pose is that far from the previous tick
            // toward the current one.
            float blend = Mathf.Clamp01(accumulatedTime / Tick);
            foreach (Node node in nodes)
            {
                if (!NodeActive(node) || !node.ready || !node.bone)
                    continue;
                if (node.translationOnly)
                {
                    node.bone.localPosition = node.restPosition + Vector3.Lerp(node.previousTranslation, node.simulatedTranslation, blend);
                    node.bone.localRotation = EffectiveRest(node);
                    continue;
                }
                node.bone.localPosition = node.restPosition;
                if (node.rotationSource)
                {
                    Quaternion rest = EffectiveRest(node);
                    // Source-driven nodes blend their offsets relative to each tick's authored
                    // rest, then reapply the current rest. Source motion between ticks shows at
                    // once, and the result stays within the angle limit of it.
                    Quaternion previous = Quaternion.Inverse(node.previousAuthoredRest) * node.previousRotation;
                    Quaternion current = Quaternion.Inverse(node.simulatedAuthoredRest) * node.simulatedRotation;
                    float interpolationCap = node.maxAngle > 0f ? node.maxAngle : node.category == 2 ? 9f : node.category == 3 ? 8f : node.category == 0 ? 55f : 20f;
                    node.bone.localRotation = Quaternion.RotateTowards(rest, rest * Quaternion.Slerp(previous, current, blend), interpolationCap);
                }
                else
                {
                    node.bone.localRotation = Quaternion.Slerp(node.previousRotation, node.simulatedRotation, blend);
                }
                if (node.anchor && node.maxChainAngle > 0f)
                {
                    float angle = node.maxAngle > 0f ? node.maxAngle : node.category == 2 ? 9f : node.category == 3 ? 8f : node.category == 0 ? 55f : 20f;
                    // Each pass turns the tip back onto the cone edge, then caps the turn from
                    // rest at the angle limit. That cap can push the tip out again, so the loop
                    // runs up to 6 times and stops once the angle is within 0.01° of the limit.
                    for (int pass = 0; pass < 6; pass++)
                    {
                        Vector3 anchor = node.anchor.TransformDirection(AnchorDirection(node));
                        Vector3 tip = node.bone.TransformVector(node.tip);
                        if (Vector3.Angle(anchor, tip) <= node.maxChainAngle + 0.01f) break;
                        Vector3 clamped = Vector3.RotateTowards(anchor, tip, node.maxChainAngle * Mathf.Deg2Rad, 0f);
                        node.bone.rotation = Quaternion.FromToRotation(tip, clamped) * node.bone.rotation;
                        node.bone.localRotation = Quaternion.RotateTowards(EffectiveRest(node), node.bone.localRotation, angle);
                    }
                }
            }
            // Passes false so the frame-level correction changes only the shown pose, not the
            // simulation state.
            ConstrainChains(false);
        }

        private void SimulateTick()
        {
            // Resets bones to effective rest so the tip read below is the rest target, including
            // any parent motion since the last tick.
            RestoreEffectivePose();
            float scale = Mathf.Max(0.01f, Mathf.Abs(transform.lossyScale.y));
            CacheContacts();
            foreach (Node node in nodes)
            {
                if (!NodeActive(node) || !node.ready || !node.bone)
                    continue;
                node.previousRotation = node.simulatedRotation;
                node.previousAuthoredRest = node.simulatedAuthoredRest;
                node.simulatedAuthoredRest = EffectiveRest(node);
                Vector3 start = node.bone.position;
                Vector3 tip = node.bone.TransformPoint(node.tip);
                if (node.translationOnly)
                {
                    SimulateTranslation(node, start, Tick, scale);
                    continue;
                }
                float length = Vector3.Distance(start, tip);
                if (length < 1e-4f) continue;
                float damping = Mathf.Clamp(node.damping, 0.03f, 0.65f);
                // Example: damping 0.12 keeps 88% of the tip's own motion and adds 12% of the bone
                // origin's motion over the last tick.
                Vector3 velocity = (node.point - node.previous) * (1f - damping) + (start - node.previousStart) * damping;
                node.previousStart = start;
                node.previous = node.point;
                float stiffness = node.stiffness > 0f ? node.stiffness : node.category == 2 ? 145f : node.category == 3 ? 240f : node.category == 0 ? 75f : 150f;
                float gravity = node.gravityMultiplier >= 0f ? node.gravityMultiplier : (node.category == 2 ? 0.1f : node.category == 3 ? 0.12f : node.category == 0 ? 1f : 0.4f);
                float limit = node.maxAngle > 0f ? node.maxAngle : node.category == 2 ? 9f : node.category == 3 ? 8f : node.category == 0 ? 55f : 20f;
                // The spring factor stiffness·Tick² is clamped to 1 so the tip can never overshoot
                // its target in a single tick. For example, 145·(1/60)² ≈ 0.04.
                node.point += velocity + (tip - node.point) * Mathf.Clamp01(stiffness * Tick * Tick) + Physics.gravity * (Gravity * scale * Tick * Tick * gravity);
                bool collided = false;
                Vector3 collisionNormal = Vector3.zero;
                Vector3 desired = node.point - start;
                if (desired.sqrMagnitude < 1e-10f) desired = tip - start;
                // Keeps the bone length and limits the new direction to the angle limit away from
                // the rest tip direction.
                desired = Vector3.RotateTowards(tip - start, desired, limit * Mathf.Deg2Rad, 0f).normalized * length;
                node.point = start + desired;
                if (node.category != 2 && node.collisionMode != 2)
                    for (int c = 0; c < contacts.Length; c++)
                    {
                        ContactPose pose = contactPoses[c];
                        // Category 3 nodes ignore contacts flagged as arm.
                        if (!pose.active || (node.category == 3 && pose.arm)) continue;
                        float radius = node.contactRadii[c] * scale;
                        if (radius <= 0f) continue;
                        Vector3 closest = pose.dynamic
                            ? Closest(node.point, contacts[c].a.position, contacts[c].b ? contacts[c].b.position : contacts[c].a.position)
                            : pose.start + pose.axis * Mathf.Clamp01(Vector3.Dot(node.point - pose.start, pose.axis) / pose.lengthSquared);
                        Vector3 push = node.point - closest;
                        if (push.sqrMagnitude >= radius * radius) continue;
                        // A point sitting exactly on the segment has no push direction, so it is
                        // pushed along the rest tip direction instead. If that is also zero, the
                        // contact is skipped.
                        if (push.sqrMagnitude < 1e-9f) push = tip - closest;
                        if (push.sqrMagnitude <= 1e-9f) continue;
                        Vector3 normal = push.normalized;
                        // Each contact is handled once, in array order, so later contacts see the
                        // point already moved by earlier ones.
                        node.point = closest + normal * radius;
                        collisionNormal += normal; collided = true;
                    }
                if (node.anchor && node.maxChainAngle > 0f)
                {
                    Vector3 anchor = node.anchor.TransformDirection(AnchorDirection(node));
                    // Turns the anchor's rest direction toward the point by no more than
                    // maxChainAngle, which clamps the point onto the cone.
                    anchor = Vector3.RotateTowards(anchor.normalized * length, node.point - start, node.maxChainAngle * Mathf.Deg2Rad, 0f);
                    node.point = start + anchor.normalized * length;
                }
                // Turns the bone by the swing from the rest tip to the solved point, capped again
                // at the angle limit. The point is then re-read from the bone so it matches the
                // applied pose exactly.
                Quaternion rotation = Quaternion.FromToRotation(tip - start, node.point - start);
                rotation = Quaternion.RotateTowards(Quaternion.identity, rotation, limit);
                node.bone.rotation = rotation * node.bone.rotation;
                node.point = node.bone.TransformPoint(node.tip);
                if (collided)
                    node.previous = node.point - Vector3.ProjectOnPlane(node.point - node.previous, collisionNormal.normalized) * 0.65f;
                // A NaN or infinite result puts the tip back at rest with zero velocity, so bad
                // values do not carry into later ticks.
                if (!Finite(node.point) || !Finite(node.previous))
                { node.previous = node.point = tip; node.bone.localRotation = EffectiveRest(node); }
                node.simulatedRotation = node.bone.localRotation;
            }
            ConstrainChains(true);
        }

        /// <summary>
        /// Same spring-and-gravity step as rotation nodes, but applied to the bone origin with raw
        /// stiffness and gravity. goal is the origin at effective rest. It uses bone.parent to move
        /// between world and parent space.
        /// </summary>
        private void SimulateTranslation(Node node, Vector3 goal, float dt, float scale)
        {
            node.previousTranslation = node.simulatedTranslation;
            float damping = Mathf.Clamp(node.damping, 0.03f, 0.65f);
            Vector3 velocity = (node.point - node.previous) * (1f - damping) + (goal - node.previousStart) * damping;
            node.previousStart = goal;
            node.previous = node.point;
            node.point += velocity + (goal - node.point) * Mathf.Clamp01(node.stiffness * dt * dt) +
                          Physics.gravity * (Gravity * scale * dt * dt * Mathf.Max(0f, node.gravityMultiplier));
            Vector3 localTranslation = node.bone.parent.InverseTransformPoint(node.point) - node.restPosition;
            // Moves the offset into translationFrame so each axis can be clamped separately. For
            // example, x = 0.03 with translationMax.x = 0.01 clamps to 0.01.
            Vector3 frameTranslation = Quaternion.Inverse(node.translationFrame) * localTranslation;
            Vector3 clamped = new Vector3(
                Mathf.Clamp(frameTranslation.x, node.translationMin.x, node.translationMax.x),
                Mathf.Clamp(frameTranslation.y, node.translationMin.y, node.translationMax.y),
                Mathf.Clamp(frameTranslation.z, node.translationMin.z, node.translationMax.z));
            node.simulatedTranslation = node.translationFrame * clamped;
            node.bone.localPosition = node.restPosition + node.simulatedTranslation;
            node.bone.localRotation = EffectiveRest(node);
            Vector3 appliedPoint = node.bone.position;
            // Shifting previous by the same amount as point keeps the carried velocity after the
            // clamp snaps the point onto the applied position.
            node.previous += appliedPoint - node.point;
            node.point = appliedPoint;
            if (!Finite(node.point) || !Finite(node.simulatedTranslation))
            {
                node.simulatedTranslation = node.previousTranslation = Vector3.zero;
                node.bone.localPosition = node.restPosition;
                node.point = node.previous = node.bone.position;
            }
            node.simulatedRotation = node.bone.localRotation;
        }

        /// <summary>
        /// True only when no component is NaN or infinite.
        /// </summary>
        private static bool Finite(Vector3 p)
        {
            return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) &&
                   !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
        }

        private Node[] initializedNodes;
        private Contact[] initializedContacts;
        private Vector3 lastOrigin;
        private bool initialized;
        private bool suspended;
        private SkinnedMeshRenderer[] renderers;
        public Node[] nodes = new Node[0];
        public Contact[] contacts = new Contact[0];
        /// <summary>
        /// Scale on Physics.gravity, further multiplied per node and by the object's scale.
        /// Example: -9.81 × 0.6 × (1/60)² ≈ -0.0016 units per tick at gravity multiplier 1.
        /// </summary>
        public float Gravity = 0.6f;
        public float MaxDistance = 30f;
        private float accumulatedTime;
        /// <summary>
        /// Starts at -1 so that frame 0 counts as a new frame.
        /// </summary>
        private int previousFrame = -1;
        /// <summary>
        /// Fixed simulation step of 1/60 s; stiffness and gravity are tuned against its square.
        /// </summary>
        private const float Tick = 1f / 60f;
        /// <summary>
        /// Reset to 1 at the start of each stepped frame. A lower value means a chain had to be
        /// blended that far toward rest to meet its cones.
        /// </summary>
        public float LastChainPoseBlend { get; private set; } = 1f;

        private void Awake() { Initialize(); }
        private void LateUpdate() { Step(Time.deltaTime, Time.frameCount); }
        /// <summary>
        /// Resetting on disable means a re-enabled object starts from rest with no stale velocity.
        /// </summary>
        private void OnDisable() { if (initialized) ResetSimulation(); }
    }
}
