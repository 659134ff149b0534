/*
 * Simulates a cloth cape as a lattice of particles around the model's neck and redraws it as a
 * finer two-sided mesh each frame. LateUpdate finds the owning body, then either rebuilds the
 * lattice at rest (Initialize) or advances it (Simulate), and then WriteMesh writes the mesh.
 * Simulate recomputes each particle's resting target from the spine1/neck frame. It then runs
 * Verlet steps that pull free particles toward those targets. Distance constraints and collision
 * spheres are solved last. The position, previous and target arrays and the constraint arrays are
 * shared by all of these, so Awake's mesh buffers and Initialize's arrays must exist before
 * Simulate or WriteMesh runs.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace SilverTheHedgehog.Rig {
    /// <summary>Silver's Future: a cloth cape simulated here on the model's own bones. A position-based
    /// distance solver keeps the sheet from stretching, shape springs pull each particle towards its
    /// resting drape, and spheres on the head, torso, hips and thighs push the cloth out. The top rows
    /// are pinned into the collar ring around the neck.</summary>
    [DefaultExecutionOrder(1000)]
    public class SilverCape : MonoBehaviour {
        /// <summary>Particle lattice: columns run around the neck, rows run down the drape, and the first
        /// rows are pinned to the collar.</summary>
        private const int columns = 20, rows = 11, pinnedRows = 3;

        /// <summary>Distance passes per 90 Hz substep, so that this is the stiffness.</summary>
        private const int iterations = 6;

        /// <summary>
        /// Velocity kept per 90 Hz tick. Simulate raises it to the power of ticks per substep, so
        /// the loss per second does not depend on the substep length: at 60 fps, two substeps of
        /// 1/120 s each keep 0.98^0.75 ≈ 0.985.
        /// </summary>
        private const float damping = 0.98f;

        /// <summary>How strongly a particle returns to its shape in equilibrium.</summary>
        private const float shapeStiffness       = 0.035f;

        /// <summary>…and while moving: the cloth swings more freely when the model moves.</summary>
        private const float shapeStiffnessMoving = 0.008f;
        /// <summary>
        /// Centre speed, in rig-scaled units per second, at which stiffness reaches the moving
        /// value. At 3 units/s the blend is halfway: Lerp(0.035, 0.008, 0.5) = 0.0215.
        /// </summary>
        private const float movingSpeed          = 6f;

        /// <summary>Small on purpose: the shape springs do the work.</summary>
        private const float gravityScale = 0.25f;

        /// <summary>Drape length at the front and at the back of the ring.</summary>
        private const float frontLength = 0.01f, backLength = 0.5f;

        /// <summary>Small noise while the psychic grab mode is on.</summary>
        private const float shakeAmount = 0.014f, shakeSpeed = 14f;

        /// <summary>
        /// Its lossyScale.x scales every length, and LateUpdate does nothing without it and spine1.
        /// </summary>
        public Transform rig;
        /// <summary>
        /// Only spine1 is required; the other bones are checked for null wherever they are used.
        /// </summary>
        public Transform spine1, neck, head, spine, hips;
        public Transform upLegL, legL, upLegR, legR;

        /// <summary>Forward axis (the way the cloth goes) and up (follows the spine), in the bone's local space.</summary>
        public Vector3 localForward = Vector3.forward, localUp = Vector3.up;

        /// <summary>
        /// Indexed by Index(c, r) = r * columns + c, so the first pinnedRows * columns entries are
        /// the pinned collar rows; Simulate relies on this ordering. Previous holds last substep's
        /// positions for Verlet velocity.
        /// </summary>
        private Vector3[] position, previous, target;
        /// <summary>
        /// Unscaled drape length of each column, fixed in Awake.
        /// </summary>
        private float[] columnLength;
        /// <summary>
        /// Parallel arrays: constraint n joins particles constraintA[n] and constraintB[n].
        /// </summary>
        private int[] constraintA, constraintB;
        /// <summary>
        /// Rest lengths are stored divided by Scale and multiplied back each substep. Slack is the
        /// fraction of rest length down to which compression goes uncorrected.
        /// </summary>
        private float[] constraintRest, constraintSlack;

        /// <summary>Render grid, finer than the physics lattice. A second, reversed sheet follows the first
        /// so both sides of the cloth are drawn and lit.</summary>
        private Mesh mesh;
        /// <summary>
        /// Vertices and normals hold two sheets of perSheet entries each, front then back.
        /// ParticleNormals has one unnormalised normal per physics particle.
        /// </summary>
        private Vector3[] vertices, normals, particleNormals;
        private const int subdivisions = 4;
        /// <summary>
        /// 19 × 4 + 1 = 77 render columns. They span physics columns 0 to 19 only, so the ring
        /// segment from column 19 back to column 0 (at the front) is not drawn.
        /// </summary>
        private static int RenderColumns { get { return (columns - 1) * subdivisions + 1; } }
        /// <summary>
        /// 10 × 4 + 1 = 41 render rows.
        /// </summary>
        private static int RenderRows    { get { return (rows - 1) * subdivisions + 1; } }
        private static int RenderIndex(int rc, int rr) { return rr * RenderColumns + rc; }

        /// <summary>
        /// Cleared by OnEnable; the next LateUpdate then rebuilds the lattice at rest instead of
        /// simulating.
        /// </summary>
        private bool initialized;
        private CharacterBody body;
        private EntityStateMachine bodyMachine;
        /// <summary>
        /// Together with body, this makes FindBody search again each frame until a body is found.
        /// </summary>
        private bool lookedForBody;
        /// <summary>
        /// lastAnchor feeds the teleport test and lastCenter the speed estimate; both are reset in
        /// Initialize so a rebuild causes no spike.
        /// </summary>
        private Vector3 lastAnchor;
        private Vector3 lastCenter;

        private struct Sphere {
            public Vector3 center;
            public float radius;
        }

        /// <summary>
        /// At most six spheres are added (head, spine1, spine, hips, two thighs), so the seven
        /// slots are never exhausted.
        /// </summary>
        private readonly Sphere[] spheres = new Sphere[7];
        private int sphereCount;

        /// <summary>Collar rings: height above the neck, then distance at the front and at the back.</summary>
        private static readonly Vector3[] collar = {
            new Vector3(0.05f, 0.08f, 0.13f),
            new Vector3(0.012f, 0.112f, 0.175f),
            new Vector3(-0.035f, 0.13f, 0.2f)
        };

        /// <summary>
        /// Three parallel lists gathered in Initialize and then turned into the constraint arrays.
        /// </summary>
        private struct ConstraintBuilder {
            public List<int> first;
            public List<int> second;
            public List<float> slack;
        }

        /// <summary>
        /// Only indices and the slack ratio are recorded; rest lengths are measured afterwards from
        /// the initial positions.
        /// </summary>
        private static void AddConstraint(int i, int j, float minimum, ref ConstraintBuilder builder) {
            builder.first.Add(i);
            builder.second.Add(j);
            builder.slack.Add(minimum);
        }

        /// <summary>
        /// Builds the mesh topology once; vertex positions stay zero until the first WriteMesh.
        /// </summary>
        private void Awake() {
            mesh = new Mesh { name = "SilverFutureCape" };
            mesh.MarkDynamic();
            // 77 × 41 = 3157 vertices per sheet.
            int perSheet = RenderColumns * RenderRows;
            vertices = new Vector3[perSheet * 2];
            normals = new Vector3[perSheet * 2];
            particleNormals = new Vector3[columns * rows];
            var uv = new Vector2[perSheet * 2];
            for (int rr = 0; rr < RenderRows; rr++)
                for (int rc = 0; rc < RenderColumns; rc++) {
                    // UVs run 0..1 across and down the grid, and the back sheet reuses them, so
                    // both sides are cut by the same alpha.
                    var texCoord = new Vector2((float) rc / (RenderColumns - 1), (float) rr / (RenderRows - 1));
                    uv[RenderIndex(rc, rr)] = texCoord;
                    uv[RenderIndex(rc, rr) + perSheet] = texCoord;
                }
            // Cells where the cloth is torn are left out.
            var cells = new System.Collections.Generic.List<int>();
            // Each render cell is tested at its UV centre and skipped when torn, so holes are
            // missing geometry as well as alpha.
            for (int c = 0; c < RenderColumns - 1; c++)
                for (int rr = 0; rr < RenderRows - 1; rr++) {
                    float cu = (c + 0.5f) / (RenderColumns - 1), cv = (rr + 0.5f) / (RenderRows - 1);
                    if (SilverFuture.Torn(cu, cv)) continue;
                    // Each cell is split into two triangles, (a, b, d) and (b, e, d).
                    int a = RenderIndex(c, rr), b = RenderIndex(c + 1, rr), d = RenderIndex(c, rr + 1), e = RenderIndex(c + 1, rr + 1);
                    cells.Add(a); cells.Add(b); cells.Add(d);
                    cells.Add(b); cells.Add(e); cells.Add(d);
                }
            // Twice the size: the back-sheet copy follows the front triangles.
            var triangles = new int[cells.Count * 2];
            for (int i = 0; i < cells.Count; i += 3) {
                triangles[i] = cells[i]; triangles[i + 1] = cells[i + 1]; triangles[i + 2] = cells[i + 2];
                int back = cells.Count + i;
                // Offset into the back sheet with the second and third indices swapped, which
                // reverses the winding so these faces point the other way under back-face culling.
                triangles[back] = cells[i] + perSheet; triangles[back + 1] = cells[i + 2] + perSheet; triangles[back + 2] = cells[i + 1] + perSheet;
            }
            mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles;
            var filter = GetComponent<MeshFilter>();
            // The mesh is only assigned if a MeshFilter exists.
            if (filter) filter.sharedMesh = mesh;

            // Each column gets its own length from a fixed hash, longest at the back.
            columnLength = new float[columns];
            for (int c = 0; c < columns; c++) {
                // Both sine terms are in [0, 1] and the second factor is in [0.6, 1], so jitter
                // lies in [0.62, 1.17].
                float jitter = 0.62f + 0.55f * Mathf.Abs(Mathf.Sin(c * 12.9898f + 4.1414f))
                                     * (0.6f + 0.4f * Mathf.Abs(Mathf.Sin(c * 3.7f + 1.3f)));
                // Zero where Back(c) ≤ 0.45 and 1 at the very back. For column 5, Back = 0.5, so
                // the weight is (0.05 / 0.55)^1.3 ≈ 0.044.
                float weight = Mathf.Pow(Mathf.Max(0f, (Back(c) - 0.45f) / 0.55f), 1.3f);
                // Column 0 gets frontLength (0.01); column 10 gets backLength × jitter.
                columnLength[c] = frontLength + (backLength * jitter - frontLength) * weight;
            }
        }

        /// <summary>
        /// Reactivation snaps the cloth to rest instead of carrying stale positions.
        /// </summary>
        private void OnEnable() { initialized = false; }

        private static int Index(int c, int r) { return r * columns + c; }

        /// <summary>0 at the front, 1 at the back.</summary>
        private static float Back(int c) { return (1f - Mathf.Cos(c * Mathf.PI * 2f / columns)) * 0.5f; }

        /// <summary>
        /// Uniform scale is assumed from the x component; it is 1 without a rig.
        /// </summary>
        private float Scale {
            get { return rig ? rig.lossyScale.x : 1f; }
        }

        /// <summary>
        /// Builds an orthonormal frame: forward has its component along up removed and is
        /// renormalised, and right = up × forward is then unit length too.
        /// </summary>
        private void Frame(out Vector3 center, out Vector3 up, out Vector3 forward, out Vector3 right) {
            up = spine1.TransformDirection(localUp).normalized;
            forward = spine1.TransformDirection(localForward);
            forward = (forward - up * Vector3.Dot(forward, up)).normalized;
            right = Vector3.Cross(up, forward);
            center = neck ? neck.position : spine1.position;
        }

        /// <summary>Horizontal unit vector of a column around the ring, starting at the front.</summary>
        private static Vector3 RingDirection(int c, Vector3 forward, Vector3 right) {
            // Column 0 points along forward and column 5 along right.
            float a = c * Mathf.PI * 2f / columns;
            return forward * Mathf.Cos(a) + right * Mathf.Sin(a);
        }

        /// <summary>Particles 0–2 of a column: the ring pinned into the collar, turned with the model
        /// so that it stays on the shoulders.</summary>
        private static Vector3 Pin(int c, int r, Vector3 center, Vector3 up, Vector3 forward, Vector3 right, float s) {
            // The collar row's x is height, and y and z are the front and back radii, blended by
            // Back(c). Example: column 10, row 0 sits 0.05 above and 0.13 behind the centre, times
            // scale.
            Vector3 started = collar[r];
            float length = Mathf.Lerp(started.y, started.z, Back(c));
            return center + up * (started.x * s) + RingDirection(c, forward, right) * (length * s);
        }

        /// <summary>Every particle's resting position: the pinned collar rings, then each column hanging
        /// down at the front and trailing out behind at the back, with the jitter per column.</summary>
        private void UpdateTargets(Vector3 center, Vector3 up, Vector3 forward, Vector3 right, float s, float shake) {
            // Must equal pinnedRows: the targets written here and the pinned range in Simulate
            // have to agree.
            const int pinned = 3;
            // Eight free segments below the three pinned rows.
            int free = rows - pinned;
            for (int c = 0; c < columns; c++) {
                Vector3 direction = RingDirection(c, forward, right);
                float back = Back(c);
                // Positive on the right side and negative on the left, so back tails spread
                // outward.
                float side = Mathf.Sin(c * Mathf.PI * 2f / columns);
                // Segment length, so the eight segments total the column's scaled length.
                float step = columnLength[c] * s / free;
                // Each free chain starts from the lowest pinned ring.
                Vector3 end = Pin(c, pinned - 1, center, up, forward, right, s);
                for (int i = 0; i < pinned; i++) target[Index(c, i)] = Pin(c, i, center, up, forward, right, s);
                for (int i = 1; i <= free; i++) {
                    float t = (float) i / free;
                    float angle = (12f + 60f * t) * Mathf.Deg2Rad;      // 12° → 72° below the horizon
                    Vector3 tail = -forward * Mathf.Cos(angle) - up * Mathf.Sin(angle) + right * (side * 0.35f);
                    // Front columns (back = 0) head mostly down with a little outward spread; back
                    // columns follow the tail, which sweeps behind and steepens toward the hem.
                    Vector3 heading = (-up * 0.9f + direction * gravityScale) * (1f - back) + tail * back;
                    // Normalising keeps every segment exactly step long whatever the blend.
                    end += heading.normalized * step;
                    Vector3 noise = Vector3.zero;
                    if (shake > 0f) {
                        float time = Time.time * shakeSpeed;
                        // Perlin minus 0.5 gives roughly ±0.5 per axis, so the offset reaches
                        // about ±shakeAmount × scale at the hem and shrinks to zero near the
                        // collar via t. It is added to the target only, not to end, so it never
                        // accumulates down the chain.
                        noise = new Vector3(Mathf.PerlinNoise(time, c * 0.37f) - 0.5f, Mathf.PerlinNoise(time + 17.3f, i * 0.53f) - 0.5f, Mathf.PerlinNoise(time + 41.1f, c * 0.29f + i * 0.17f) - 0.5f)
                              * (2f * shake * shakeAmount * s * t);
                    }
                    // Writes rows 3 to 10.
                    target[Index(c, pinned - 1 + i)] = end + noise;
                }
            }
        }

        private void Initialize() {
            int count = columns * rows;
            position = new Vector3[count];
            previous = new Vector3[count];
            target = new Vector3[count];
            float s = Scale;
            Vector3 center, up, forward, right;
            Frame(out center, out up, out forward, out right);
            // Shake 0, so the rest state is noise-free.
            UpdateTargets(center, up, forward, right, s, 0f);
            // Previous equals position, giving zero initial velocity.
            for (int i = 0; i < count; i++) {
                position[i] = target[i];
                previous[i] = target[i];
            }

            var builder = new ConstraintBuilder {
                first = new List<int>(),
                second = new List<int>(),
                slack = new List<float>()
            };
            // Per cell: a vertical link, two shear diagonals, a bend link skipping one row, and a
            // horizontal link that wraps the ring. That is 50 per column, 1000 in all; the
            // pinned–pinned ones are skipped in Simulate.
            for (int c = 0; c < columns; c++) {
                int next = (c + 1) % columns;
                for (int r = 0; r < rows; r++) {
                    if (r + 1 < rows) {
                        AddConstraint(Index(c, r), Index(c, r + 1), 0.85f, ref builder);
                        AddConstraint(Index(c, r), Index(next, r + 1), 0.85f, ref builder);
                        AddConstraint(Index(next, r), Index(c, r + 1), 0.85f, ref builder);
                    }
                    // Slack 0.35 lets bend links compress much further than the 0.85 of the
                    // others, so the sheet can fold.
                    if (r + 2 < rows) AddConstraint(Index(c, r), Index(c, r + 2), 0.35f, ref builder);
                    AddConstraint(Index(c, r), Index(next, r), 0.85f, ref builder);
                }
            }
            constraintA = builder.first.ToArray();
            constraintB = builder.second.ToArray();
            constraintSlack = builder.slack.ToArray();
            constraintRest = new float[constraintA.Length];
            for (int i = 0; i < constraintA.Length; i++)
                constraintRest[i] = Vector3.Distance(position[constraintA[i]], position[constraintB[i]]) / s;

            lastAnchor = center;
            lastCenter = center;
            initialized = true;
        }

        private void FindBody() {
            // Returns early only once a live body is cached.
            if (lookedForBody && body) return;
            lookedForBody = true;
            CharacterModel model = GetComponentInParent<CharacterModel>();
            body = model ? model.body : null;
            // The "Body" state machine is what Frozen inspects.
            bodyMachine = body ? EntityStateMachine.FindByCustomName(body.gameObject, "Body") : null;
        }

        private bool Frozen() {
            return bodyMachine && bodyMachine.state is FrozenState;
        }

        private float Shake() {
            // Returns 0 or 1; UpdateTargets turns this into the noise amplitude.
            if (!body || !Modules.Buffs.psychicGrabModeBuff || !body.HasBuff(Modules.Buffs.psychicGrabModeBuff)) return 0f;
            return 1f;
        }

        /// <summary>Collision spheres on the head, the torso, the hips and the middle of each thigh.</summary>
        private void UpdateSpheres(float s, Vector3 up) {
            sphereCount = 0;
            if (head) {
                // Offset from the head bone along the neck-to-head direction, or along up without
                // a neck.
                Vector3 down = neck ? (head.position - neck.position).normalized : up;
                // The head sphere scales with the head bone, the other spheres with the rig.
                float h = head.lossyScale.x;
                AddSphere(head.position + down * (0.07f * h), 0.115f * h);
            }

            AddSphere(spine1.position, 0.085f * s);
            if (spine) AddSphere(spine.position, 0.08f * s);
            if (hips) AddSphere(hips.position, 0.088f * s);

            if (upLegL && legL) AddSphere((upLegL.position + legL.position) * 0.5f, 0.055f * s);
            if (upLegR && legR) AddSphere((upLegR.position + legR.position) * 0.5f, 0.055f * s);
        }

        private void AddSphere(Vector3 center, float radius) {
            if (sphereCount < spheres.Length) spheres[sphereCount++] = new Sphere { center = center, radius = radius };
        }

        /// <summary>
        /// The high DefaultExecutionOrder places this after LateUpdates with lower order, so the
        /// bones are final when read.
        /// </summary>
        private void LateUpdate() {
            if (!rig || !spine1) return;
            FindBody();
            // A frozen body or a paused frame keeps the last shape.
            float dt = Time.deltaTime;
            // The first frame only places the cloth at rest and writes the mesh. A zero dt or a
            // frozen body returns before WriteMesh, so the last mesh stays.
            if (!initialized) Initialize();
            else if (dt > 0f && !Frozen()) Simulate(dt);
            else return;
            WriteMesh();
        }

        private void Simulate(float dt) {
            float s = Scale;
            Vector3 center, up, forward, right;
            Frame(out center, out up, out forward, out right);
            // A teleport starts the cloth over.
            if ((center - lastAnchor).sqrMagnitude > 25f * s * s) {
                Initialize();
                return;
            }
            lastAnchor = center;
            UpdateTargets(center, up, forward, right, s, Shake());
            UpdateSpheres(s, up);

            // At the 0.05 s cap there are ceil(4.5) = 5 substeps of 0.01 s; at 90 fps or more,
            // one.
            dt = Mathf.Min(dt, 0.05f);
            int steps = Mathf.Clamp(Mathf.CeilToInt(dt * 90f), 1, 5);
            float step = dt / steps;
            float ticks = step * 90f;
            float keep = Mathf.Pow(damping, ticks);
            // Centre speed over the whole frame, in rig units per second.
            float speed = step > 0f ? (center - lastCenter).magnitude / dt / s : 0f;
            lastCenter = center;
            float stiffness = Mathf.Lerp(shapeStiffness, shapeStiffnessMoving, Mathf.Clamp01(speed / movingSpeed));
            // Converts the per-tick stiffness to this substep length; with ticks = 1 it is just
            // stiffness.
            float pull = 1f - Mathf.Pow(1f - stiffness, ticks);
            // Verlet displacement from gravity over one substep (g·step²).
            Vector3 gravity = Physics.gravity * gravityScale * (step * step);
            int pinnedCount = pinnedRows * columns;

            for (int k = 0; k < steps; k++) {
                // Verlet step for free particles: damped velocity plus gravity, then a blend of
                // the fraction pull toward the target.
                for (int i = pinnedCount; i < position.Length; i++) {
                    Vector3 point = position[i];
                    Vector3 velocity = (point - previous[i]) * keep;
                    previous[i] = point;
                    point += velocity + gravity;
                    position[i] = point + (target[i] - point) * pull;
                }
                // Pinned rows are reset to their targets with zero velocity every substep.
                for (int i = 0; i < pinnedCount; i++) {
                    position[i] = target[i];
                    previous[i] = target[i];
                }

                // Each pass solves every constraint and then the sphere collisions, so collisions
                // get the last word.
                for (int pass = 0; pass < iterations; pass++) {
                    for (int n = 0; n < constraintA.Length; n++) {
                        int a = constraintA[n], b = constraintB[n];
                        bool pinnedA = a < pinnedCount, pinnedB = b < pinnedCount;
                        if (pinnedA && pinnedB) continue;
                        Vector3 delta = position[b] - position[a];
                        float length = delta.magnitude;
                        if (length < 1e-6f) continue;
                        float rest = constraintRest[n] * s;
                        // Stretch is always corrected back to rest, but compression only below the
                        // slack minimum. With rest 0.1 and slack 0.85: 0.09 is left alone, 0.08 is
                        // pushed to 0.085, and 0.12 is pulled to 0.1.
                        if (length < rest) {
                            float minimum = rest * constraintSlack[n];
                            if (length >= minimum) continue;
                            rest = minimum;
                        }
                        Vector3 correction = delta * ((length - rest) / length);
                        // A pinned end never moves, so the free end takes the whole correction.
                        if (pinnedA) position[b] -= correction;
                        else if (pinnedB) position[a] += correction;
                        else {
                            position[a] += correction * 0.5f;
                            position[b] -= correction * 0.5f;
                        }
                    }

                    // Free particles inside a sphere are pushed to its surface; one exactly at the
                    // centre is pushed along -forward.
                    for (int i = pinnedCount; i < position.Length; i++) {
                        for (int j = 0; j < sphereCount; j++) {
                            Vector3 offset = position[i] - spheres[j].center;
                            float distance = offset.magnitude;
                            float radius = spheres[j].radius;
                            if (distance < radius)
                                position[i] = spheres[j].center + (distance > 1e-5f ? offset / distance : -forward) * radius;
                        }
                    }
                }
            }
        }

        /// <summary>Sums the particle normals and writes the interpolated render grid, front sheet and
        /// reversed back sheet, in the cape's local space.</summary>
        private void WriteMesh() {
            Transform bone = transform;
            // Normals are summed from unnormalised cross products, so larger triangles weigh more.
            // This loop wraps the ring, unlike the render grid.
            for (int i = 0; i < particleNormals.Length; i++) particleNormals[i] = Vector3.zero;
            for (int c = 0; c < columns; c++) {
                int right = (c + 1) % columns;
                for (int r = 0; r < rows - 1; r++) {
                    int a = Index(c, r), b = Index(right, r), d = Index(c, r + 1), e = Index(right, r + 1);
                    Vector3 n1 = Vector3.Cross(position[b] - position[a], position[d] - position[a]);
                    Vector3 n2 = Vector3.Cross(position[e] - position[b], position[d] - position[b]);
                    particleNormals[a] += n1;
                    particleNormals[b] += n1 + n2;
                    particleNormals[d] += n1 + n2;
                    particleNormals[e] += n2;
                }
            }

            int perSheet = RenderColumns * RenderRows;
            for (int rr = 0; rr < RenderRows; rr++) {
                // Clamped so the last render row uses r0 = 9 with vBlend = 1. For example, rr = 40
                // gives min(10, 9) = 9 and vBlend = 10 − 9 = 1.
                int r0 = Mathf.Min(rr / subdivisions, rows - 2);
                float vBlend = (rr / (float) subdivisions) - r0;
                for (int rc = 0; rc < RenderColumns; rc++) {
                    // rc = 76 gives c0 = 19 and uBlend = 0, so column 0 (c1) gets no weight.
                    int c0 = Mathf.Min(rc / subdivisions, columns - 1);
                    float uBlend = (rc / (float) subdivisions) - c0;
                    int c1 = (c0 + 1) % columns;
                    int a = Index(c0, r0), b = Index(c1, r0), d = Index(c0, r0 + 1), e = Index(c1, r0 + 1);
                    // Bilinear blend of the four surrounding particles.
                    Vector3 point = Vector3.Lerp(Vector3.Lerp(position[a], position[b], uBlend), Vector3.Lerp(position[d], position[e], uBlend), vBlend);
                    Vector3 normal = Vector3.Lerp(Vector3.Lerp(particleNormals[a], particleNormals[b], uBlend), Vector3.Lerp(particleNormals[d], particleNormals[e], uBlend), vBlend);
                    normal = bone.InverseTransformDirection(normal);
                    // Falls back to up where the summed normals cancel out.
                    normal = normal.sqrMagnitude > 1e-12f ? normal.normalized : Vector3.up;
                    int i = RenderIndex(rc, rr);
                    Vector3 localPoint = bone.InverseTransformPoint(point);
                    vertices[i] = localPoint;
                    vertices[i + perSheet] = localPoint;
                    normals[i] = normal;
                    // Both sheets share positions; the back sheet's normal is flipped so it lights
                    // from its own side.
                    normals[i + perSheet] = -normal;
                }
            }
            mesh.vertices = vertices;
            mesh.normals = normals;
            // Bounds are recomputed because the vertices move every frame.
            mesh.RecalculateBounds();
        }
    }
}
