/*
 * Deforms a character's imported skinned meshes and generates small bone-attached parts. Build
 * copies each material group from SilverModelData. It runs a fixed chain of deformation passes on
 * the body copy and ear and nose passes on the skin and nose copies, then stores each rebuilt Mesh
 * in meshes under its material. Some other groups keep their positions but lose triangles near
 * chosen bones. BuildParts then assembles primitives in model space with Builder, moves each into
 * its bone's space through the bind poses and appends it to parts. Build clears both static
 * collections, and the shoe caps read meshes, so remeshing must come first.
 */
namespace SilverTheHedgehog.Rig {
  using System.Collections.Generic;
  using UnityEngine;

  // Metal pass.  Reshapes the body, skin and nose meshes and bakes small
  // mechanical sidecar parts: bolts, fingers, claws, palm plates, shoe
  // caps, runes and joint beads.
  internal static class SilverMetalMesh {
    /// <summary>
    /// Values stored in Part.kind. Some callers pass the literal numbers: the shoe caps use 4 and
    /// the hand runes 5. Finger segments, claws and shin shafts share KindClaw, and knuckles, ankle
    /// beads and joint spheres share KindJoint.
    /// </summary>
    public const int KindBolt = 0, KindClaw = 1, KindJoint = 2,
                     KindPalm = 3, KindCap = 4, KindRune = 5;

    /// <summary>
    /// One generated piece. Its vertices and normals are in the local space of the bone named by
    /// bone, carried there through that bone's bind pose, and name ends in a side or finger suffix
    /// set by BuildParts.
    /// </summary>
    public sealed class Part { public string name; public string bone;
      public Mesh mesh; public int kind; }
    // One rebuilt mesh per skinned material.
    public static readonly Dictionary<string, Mesh> meshes =
        new Dictionary<string, Mesh>();
    /// <summary>
    /// Filled only by BuildParts. A part whose bone cannot be found is left out rather than added
    /// with a null mesh, so the count depends on the skeleton.
    /// </summary>
    public static readonly List<Part> parts = new List<Part>();
    // A strand's width is its thinnest PCA axis.
    const float sheetThickness = .32f;
    /// <summary>
    /// Largest swing in degrees that Wind applies, reached only at a quill's tip with full weight
    /// and an amount of 1. The low quills use 0.6 of it, which is 27 degrees.
    /// </summary>
    const float windAngle = 45f;
    /// <summary>
    /// Each inner array is one quill treated as a unit: Sheets merges the weights of all its bones
    /// and fits a single plane to them.
    /// </summary>
    static readonly string[][] sheetQuills = {
      new[] { "HighHair1", "HighHair2" },
      new[] { "LowLeftHair1", "LowLeftHair2", "LowLeftHair3",
              "LowLeftHair01a" },
      new[] { "LowRightHair1", "LowRightHair2", "LowRightHair3",
              "LowRightHair01a" },
      new[] { "BuckLeftHair1", "BuckLeftHair2" },
      new[] { "BuckRightHair1", "BuckRightHair2" } };

    /// <summary>
    /// Combined as side + "Hand" + name + "1" or "2" to form the proximal and distal bone names.
    /// </summary>
    static readonly string[] fingers = {
      "Index", "Middle", "Ring", "Pinky", "Thumb" };

    /// <summary>
    /// Bind poses map model space into bone space, so the inverse gives the bone's model-space
    /// transform at bind time. A missing bone yields identity, which makes BonePosition report the
    /// model origin.
    /// </summary>
    static Matrix4x4 BindWorld(string bone) {
      int i = SilverModelData.BoneIndexOf(SilverModelData.FindNode(bone));
      return i < 0 ? Matrix4x4.identity
                   : SilverModelData.bindposes[i].inverse;
    }
    /// <summary>
    /// The translation column of the bone's model-space transform.
    /// </summary>
    static Vector3 BonePosition(string bone) {
      return (Vector3)BindWorld(bone).GetColumn(3);
    }
    /// <summary>
    /// Names that do not resolve to a bone are dropped without notice. An empty set makes Weight
    /// return zero for every vertex.
    /// </summary>
    static HashSet<int> BoneSet(IEnumerable<string> names) {
      var set = new HashSet<int>();
      foreach (string n in names) {
        int i = SilverModelData.BoneIndexOf(SilverModelData.FindNode(n));
        if (i >= 0) set.Add(i);
      }
      return set;
    }
    /// <summary>
    /// Adds up the influence of the set's bones across the four skin slots. Callers clamp the sum
    /// to 0..1.
    /// </summary>
    static float Weight(BoneWeight w, HashSet<int> bones) {
      float sum = 0f;
      if (bones.Contains(w.boneIndex0)) sum += w.weight0;
      if (bones.Contains(w.boneIndex1)) sum += w.weight1;
      if (bones.Contains(w.boneIndex2)) sum += w.weight2;
      if (bones.Contains(w.boneIndex3)) sum += w.weight3;
      return sum;
    }
    /// <summary>
    /// Returns the first group whose material matches, or null. Callers treat null as a reason to
    /// skip that step.
    /// </summary>
    static SilverModelData.Group Group(string material) {
      foreach (var group in SilverModelData.groups)
        if (group.material == material) return group;
      return null;
    }
    // Welds vertices by position only; normals and UVs are ignored.
    static int[] Weld(Vector3[] v, out int count) {
      var ids = new Dictionary<Vector3Int, int>();
      var map = new int[v.Length];
      for (int i = 0; i < v.Length; i++) {
        var key = new Vector3Int(
            Mathf.RoundToInt(v[i].x * 100000f),
            Mathf.RoundToInt(v[i].y * 100000f),
            Mathf.RoundToInt(v[i].z * 100000f));
        int id;
        if (!ids.TryGetValue(key, out id)) {
          id = ids.Count;
          ids[key] = id;
        }
        map[i] = id;
      }
      count = ids.Count;
      return map;
    }
    /// <summary>
    /// Builds an adjacency list over welded ids from the three edges of every triangle. The
    /// HashSets drop the repeats from shared edges, and an id used by no triangle gets an empty
    /// list.
    /// </summary>
    static List<int>[] Neighbors(int[] triangles, int[] weld, int count) {
      var links = new HashSet<int>[count];
      for (int i = 0; i < count; i++) links[i] = new HashSet<int>();
      for (int i = 0; i + 2 < triangles.Length; i += 3) {
        int a = weld[triangles[i]], b = weld[triangles[i + 1]],
            c = weld[triangles[i + 2]];
        links[a].Add(b); links[a].Add(c);
        links[b].Add(a); links[b].Add(c);
        links[c].Add(a); links[c].Add(b);
      }
      var result = new List<int>[count];
      for (int i = 0; i < count; i++) result[i] = new List<int>(links[i]);
      return result;
    }
    /// <summary>
    /// Smallest principal axis and centroid of the points. The sign of the returned axis is
    /// arbitrary, so callers that need a direction must fix it themselves.
    /// </summary>
    static Vector3 ThinnestAxis(List<Vector3> points, out Vector3 center) {
      return Axis(points, out center, false);
    }
    // Largest or smallest principal axis of the point cloud (Jacobi
    // eigen decomposition of the covariance matrix).
    static Vector3 Axis(List<Vector3> points, out Vector3 center, bool largest) {
      center = Vector3.zero;
      foreach (var p in points) center += p;
      // Max(1, …) keeps an empty list from dividing by zero.
      center /= Mathf.Max(1, points.Count);
      double[,] m = new double[3, 3];
      foreach (var p in points) {
        var d = p - center;
        for (int i = 0; i < 3; i++)
          for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j];
      }
      double[,] vectors = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
      for (int sweep = 0; sweep < 32; sweep++)
        for (int p = 0; p < 2; p++)
          for (int q = p + 1; q < 3; q++) {
            // Entries already near zero need no rotation.
            if (System.Math.Abs(m[p, q]) < 1e-14) continue;
            // tau and t give the tangent of the rotation angle that zeroes m[p,q], taken as the
            // smaller-magnitude root of t² + 2·tau·t − 1 = 0.
            double tau = (m[q, q] - m[p, p]) / (2 * m[p, q]);
            double t = System.Math.Sign(tau) /
                       (System.Math.Abs(tau) +
                        System.Math.Sqrt(tau * tau + 1));
            // Math.Sign(0) is 0, which would make t zero and skip the rotation. Equal diagonal
            // entries need a 45-degree turn, so t is set to 1.
            if (tau == 0) t = 1;
            // c and s are the cosine and sine of that angle.
            double c = 1 / System.Math.Sqrt(t * t + 1), s = t * c;
            // Applies the rotation on the right to columns p and q, then on the left to rows p and
            // q, so m becomes JᵀmJ and stays symmetric.
            for (int k = 0; k < 3; k++) {
              double a = m[k, p], b = m[k, q];
              m[k, p] = c * a - s * b; m[k, q] = s * a + c * b;
            }
            for (int k = 0; k < 3; k++) {
              double a = m[p, k], b = m[q, k];
              m[p, k] = c * a - s * b; m[q, k] = s * a + c * b;
            }
            // Accumulates the same rotation into the eigenvector matrix.
            for (int k = 0; k < 3; k++) {
              double a = vectors[k, p], b = vectors[k, q];
              vectors[k, p] = c * a - s * b; vectors[k, q] = s * a + c * b;
            }
          }
      // The diagonal now holds the eigenvalues; this picks the column with the largest or smallest
      // one.
      int best = 0;
      for (int i = 1; i < 3; i++) {
        bool replace = largest ? m[i, i] > m[best, best]
                               : m[i, i] < m[best, best];
        if (replace) best = i;
      }
      return new Vector3((float)vectors[0, best], (float)vectors[1, best],
                         (float)vectors[2, best]).normalized;
    }

    /// <summary>
    /// Without a body group, Build stops right after clearing, leaving meshes and parts empty. The
    /// body passes work on copies of the positions and weights, so the group's own arrays stay
    /// untouched. Each pass sees the positions left by the ones before it, so reordering them
    /// changes the result. Passes after SmoothAway select vertices by the group's original weights,
    /// not the head-only weights it writes into w.
    /// </summary>
    public static void Build() {
      meshes.Clear();
      parts.Clear();
      var body = Group("ch_silver_body");
      var skin = Group("ch_silver_skin");
      var nose = Group("ch_nose");
      if (body == null) return;

      var v = (Vector3[])body.vertices.Clone();
      var w = (BoneWeight[])body.weights.Clone();
      // The only pass that also rewrites bone weights.
      SmoothAway(body, v, w);
      Brows(body, v);
      Sheets(body, v);
      Wind(body, v);
      // Ears takes no group: it moves any vertex in the array that lies within 0.075 of either ear
      // bone.
      Ears(v);
      ThinLimbs(body, v);
      // The body keeps its full triangle list.
      meshes[body.material] = Remesh(body, v, w, body.triangles);

      // The skin gets only the ear pass and keeps its imported weights.
      if (skin != null) {
        var seam = (Vector3[])skin.vertices.Clone();
        Ears(seam);
        meshes[skin.material] = Remesh(skin, seam,
                                       skin.weights, skin.triangles);
      }
      // The nose gets only NoseSpike, and its weights are unchanged.
      if (nose != null) {
        var seam = (Vector3[])nose.vertices.Clone();
        NoseSpike(nose, seam);
        meshes[nose.material] = Remesh(nose, seam, nose.weights,
                                       nose.triangles);
      }
      // Shoe and glow plates drop their shaft faces; the cloth and psi
      // glow drop their hand faces, which the sidecar parts replace.
      foreach (var raw in new[] {
          "ch_silver_shoeblue", "ch_silver_shoewhite",
          "ch_silver_redglow", "ch_silver_bracelet_anklet",
          "ch_silver_psiglow_anklet" }) {
        // These groups are rebuilt from their own unchanged vertex arrays, so every vertex fails
        // Remesh's moved test and keeps its imported normal. Only the triangle list shrinks.
        var group = Group(raw);
        if (group != null)
          meshes[group.material] = Remesh(group, group.vertices, group.weights,
                                          WithoutBones(group, ShaftBones()));
      }
      // One hand bone set serves both the cloth and the psi glow.
      var handSet = HandBones();
      var cloth = Group("ch_silver_cloth");
      if (cloth != null)
        meshes[cloth.material] = Remesh(cloth, cloth.vertices, cloth.weights,
                                          WithoutBones(cloth, handSet));
      var psi = Group("ch_silver_psiglow");
      if (psi != null)
        meshes[psi.material] = Remesh(psi, psi.vertices, psi.weights,
                                      WithoutBones(psi, handSet));
      // Runs last because ShoeCaps reads the filtered triangle lists stored in meshes.
      BuildParts();
    }

    // The middle quills are smoothed away: the welded region skinned to
    // them (grown by three rings) is rebuilt as a relaxed sphere about
    // the fitted head center and rebound to the head bone.
    static readonly string[] smoothedAway = {
      "MiddleLeftHair1", "MiddleLeftHair2",
      "MiddleRightHair1", "MiddleRightHair2" };
    /// <summary>
    /// Bone that every smoothed vertex is rebound to with full weight.
    /// </summary>
    const string smoothRiding = "Head";

    /// <summary>
    /// Works on welded ids, so the split copies of a point along UV seams move together.
    /// </summary>
    static void SmoothAway(SilverModelData.Group g, Vector3[] v,
                           BoneWeight[] w) {
      var busy = BoneSet(smoothedAway);
      // Welding uses the original positions, which still equal v here because this is the first
      // pass.
      int count; var weld = Weld(g.vertices, out count);
      var links = Neighbors(g.triangles, weld, count);
      bool[] cluster = new bool[count];
      // A welded point joins the region when any of its copies has more than 0.001 weight on the
      // middle quill bones.
      for (int i = 0; i < v.Length; i++)
        if (Weight(g.weights[i], busy) > .001f) cluster[weld[i]] = true;
      // Each pass adds every neighbor of the region, so three passes extend it three edge rings
      // past the seeded points.
      for (int pass = 0; pass < 3; pass++) {
        // Growing into a copy keeps points added in this pass from spreading further within the
        // same pass.
        bool[] grow = (bool[])cluster.Clone();
        for (int i = 0; i < count; i++)
          if (cluster[i]) foreach (int j in links[i]) grow[j] = true;
        cluster = grow;
      }
      // Sphere center fitted to the surface owned by the head alone.
      var position = new Vector3[count];
      // Copies of one welded point share a position within the weld grid, and the last copy
      // written wins.
      for (int i = 0; i < v.Length; i++) position[weld[i]] = v[i];
      var bones = BoneSet(new[] { "Head", "Head01" });
      var singles = new List<Vector3>();
      // Only points outside the region that are weighted above 0.95 to the head bones feed the
      // sphere fit.
      for (int i = 0; i < v.Length; i++)
        if (!cluster[weld[i]] && Weight(g.weights[i], bones) > .95f)
          singles.Add(v[i]);
      // With too few points, the fit falls back to the Head bone's position.
      var center = FitSphereCenter(singles);
      var size = new float[count];
      var axis = new Vector3[count];
      // Stores each point as a distance and a unit direction from the center. A point at the
      // center gets up as its direction.
      for (int i = 0; i < count; i++) {
        var offset = position[i] - center;
        size[i] = offset.magnitude;
        axis[i] = size[i] > 1e-6f ? offset / size[i] : Vector3.up;
      }
      var walk = new List<int>();
      float meanSize = 0f;
      Vector3 meanAxis = Vector3.zero;
      int rim = 0;
      // rim counts edges from the region to outside points. An outside point next to several
      // region points is counted once per edge, which weights the average toward it.
      for (int i = 0; i < count; i++) {
        if (!cluster[i]) continue;
        walk.Add(i);
        foreach (int j in links[i]) {
          if (cluster[j]) continue;
          meanSize += size[j]; meanAxis += axis[j]; rim++;
        }
      }
      // With no outside neighbors (an empty region, or one covering whole connected pieces),
      // nothing is moved or rebound.
      if (rim == 0) return;
      meanSize /= rim;
      meanAxis.Normalize();
      // Seeds every region point with the rim average before relaxing.
      foreach (int k in walk) { size[k] = meanSize; axis[k] = meanAxis; }
      // Relax sizes and axes together over the mesh links.
      var nextSize = (float[])size.Clone();
      var nextAxis = (Vector3[])axis.Clone();
      // Each pass replaces every region point's distance and direction with its neighbors'
      // averages, while outside points stay fixed, so 400 passes spread the rim values smoothly
      // inward. Writing into the next buffers first keeps a pass from reading values it has
      // already updated.
      for (int pass = 0; pass < 400; pass++) {
        foreach (int k in walk) {
          var links1 = links[k];
          if (links1.Count == 0) continue;
          float sum = 0f; Vector3 sumaxis = Vector3.zero;
          foreach (int j in links1) { sum += size[j]; sumaxis += axis[j]; }
          nextSize[k] = sum / links1.Count;
          // If the neighbor directions cancel out, the old direction is kept instead of a zero
          // vector.
          nextAxis[k] = sumaxis.sqrMagnitude > 1e-12f
                      ? sumaxis.normalized : axis[k];
        }
        foreach (int k in walk) { size[k] = nextSize[k]; axis[k] = nextAxis[k]; }
      }
      // Rebuilds each region point from its relaxed distance and direction about the center.
      foreach (int k in walk) position[k] = center + axis[k] * size[k];
      int anchor = SilverModelData.BoneIndexOf(
          SilverModelData.FindNode(smoothRiding));
      // Every copy of a region point takes the new position. If the Head bone exists, its weights
      // are replaced by a single full-weight influence; otherwise the old weights stay.
      for (int i = 0; i < v.Length; i++) if (cluster[weld[i]]) {
        v[i] = position[weld[i]];
        if (anchor >= 0)
          w[i] = new BoneWeight { boneIndex0 = anchor, weight0 = 1f };
      }
    }
    // Algebraic least-squares sphere: |p|^2 = 2 k.p + d with
    // d = r^2 - |k|^2.
    static Vector3 FitSphereCenter(List<Vector3> points) {
      double[,] m = new double[4, 5];
      foreach (var p in points) {
        double[] row = { 2 * p.x, 2 * p.y, 2 * p.z, 1 };
        double q = p.x * p.x + p.y * p.y + p.z * p.z;
        for (int i = 0; i < 4; i++) {
          for (int j = 0; j < 4; j++) m[i, j] += row[i] * row[j];
          m[i, 4] += row[i] * q;
        }
      }
      for (int col = 0; col < 4; col++) {
        // Swaps in the row with the largest entry in this column to keep the pivot away from zero.
        int best = col;
        for (int row = col + 1; row < 4; row++)
          if (System.Math.Abs(m[row, col]) > System.Math.Abs(m[best, col]))
            best = row;
        for (int k = 0; k < 5; k++) {
          double swap = m[col, k]; m[col, k] = m[best, k]; m[best, k] = swap;
        }
        // A near-zero pivot, as with no points, means the system cannot be solved, so the Head
        // bone's position is used instead.
        if (System.Math.Abs(m[col, col]) < 1e-12) return BonePosition("Head");
        for (int row = 0; row < 4; row++) {
          if (row == col) continue;
          double f = m[row, col] / m[col, col];
          // Earlier columns of the pivot row are already zero, so elimination starts at col.
          for (int k = col; k < 5; k++) m[row, k] -= f * m[col, k];
        }
      }
      return new Vector3((float)(m[0, 4] / m[0, 0]),
                         (float)(m[1, 4] / m[1, 1]),
                         (float)(m[2, 4] / m[2, 2]));
    }
    // Flattens each quill toward its thinnest axis.
    static void Sheets(SilverModelData.Group g, Vector3[] v) {
      foreach (string[] names in sheetQuills) {
        var set = BoneSet(names);
        var cluster = new List<Vector3>();
        var weight = new float[v.Length];
        for (int i = 0; i < v.Length; i++) {
          weight[i] = Mathf.Clamp01(Weight(g.weights[i], set));
          if (weight[i] > .3f) cluster.Add(v[i]);
        }
        // Fewer than four points cannot give a stable axis, so the quill is left alone.
        if (cluster.Count < 4) continue;
        Vector3 center;
        var off = ThinnestAxis(cluster, out center);
        for (int i = 0; i < v.Length; i++) {
          if (weight[i] <= 0f) continue;
          float side = Vector3.Dot(v[i] - center, off);
          v[i] -= off * (side * .68f * weight[i]);
        }
      }
    }
    // Swings the upper and lower quills back about their root, more
    // toward the tip.
    static void Wind(SilverModelData.Group g, Vector3[] v) {
      string[][] groups = {
        new[] { "HighHair1", "HighHair2" },
        new[] { "LowLeftHair1", "LowLeftHair2", "LowLeftHair3" },
        new[] { "LowRightHair1", "LowRightHair2", "LowRightHair3" } };
      // Per-group scale of windAngle, in the same order as groups.
      float[] amount = { 1f, .6f, .6f };
      Vector3 middles = Vector3.back;
      for (int s = 0; s < groups.Length; s++) {
        var set = BoneSet(groups[s]);
        var root = BonePosition(groups[s][0]);
        var weights = new float[v.Length];
        Vector3 mass = Vector3.zero; int count = 0;
        for (int i = 0; i < v.Length; i++) {
          weights[i] = Mathf.Clamp01(Weight(g.weights[i], set));
          if (weights[i] > .3f) { mass += v[i]; count++; }
        }
        if (count < 4) continue;
        var follow = (mass / count - root).normalized;
        float tip = 0f;
        for (int i = 0; i < v.Length; i++)
          if (weights[i] > .3f)
            tip = Mathf.Max(tip, Vector3.Dot(v[i] - root, follow));
        var axis = Vector3.Cross(follow, middles);
        // Skips the quill when it has no forward extent or follow is parallel to back, since the
        // rotation axis is then undefined.
        if (tip <= 0f || axis.sqrMagnitude < 1e-10f) continue;
        axis.Normalize();
        for (int i = 0; i < v.Length; i++) {
          if (weights[i] <= 0f) continue;
          float t = Mathf.Clamp01(
              Vector3.Dot(v[i] - root, follow) / tip);
          float swing = windAngle * amount[s] *
                        Mathf.Pow(t, 1.5f) * weights[i];
          v[i] = root + Quaternion.AngleAxis(swing, axis) *
                 (v[i] - root);
        }
      }
    }

    // The brows: pulled back along their largest PCA axis, the sign
    // taken from the stump bone.
    static void Brows(SilverModelData.Group g, Vector3[] v) {
      foreach (var pair in new[] {
          new[] { "L_Eyebrow1", "L_Eyebrow2" },
          new[] { "R_Eyebrow1", "R_Eyebrow2" } }) {
        var set = BoneSet(pair);
        var points = new List<Vector3>();
        var weight = new float[v.Length];
        for (int i = 0; i < v.Length; i++) {
          weight[i] = Mathf.Clamp01(Weight(g.weights[i], set));
          if (weight[i] > .3f) points.Add(v[i]);
        }
        if (points.Count < 4) continue;
        Vector3 center;
        var along = Axis(points, out center, true);
        var stump = BonePosition(pair[0]);
        if (Vector3.Dot(center - stump, along) < 0f) along = -along;
        for (int i = 0; i < v.Length; i++) {
          if (weight[i] <= 0f) continue;
          float reach = Mathf.Max(0f,
              Vector3.Dot(v[i] - stump, along));
          v[i] -= along * (reach * .55f * weight[i]);
        }
      }
    }
    // The ears: PCA-fit each ear's cluster, then pinch its thickness
    // axis, fading out with distance from the ear bone.
    static void Ears(Vector3[] v) {
      foreach (string bone in new[] { "LeftEar", "RightEar" }) {
        var c = BonePosition(bone);
        var cluster = new List<Vector3>();
        for (int i = 0; i < v.Length; i++)
          if ((v[i] - c).magnitude < .075f) cluster.Add(v[i]);
        if (cluster.Count < 4) continue;
        Vector3 mean;
        var thin = ThinnestAxis(cluster, out mean);
        for (int i = 0; i < v.Length; i++) {
          float d = (v[i] - c).magnitude;
          if (d >= .075f) continue;
          float w = Mathf.Clamp01((.075f - d) / .03f);
          v[i] -= thin * (Vector3.Dot(v[i] - mean, thin) * .55f * w);
        }
      }
    }

    // The nose spike: verts skinned to the nose bone are narrowed and
    // shortened along a fixed forward axis, tapering toward the tip.
    static void NoseSpike(SilverModelData.Group g, Vector3[] v) {
      // The original positions give the reach. They equal v here, since no earlier pass touched
      // the nose copy.
      var orig = (Vector3[])g.vertices.Clone();
      var set = BoneSet(new[] { "nose" });
      var chosen = new List<int>();
      Vector3 origin = Vector3.zero;
      for (int i = 0; i < v.Length; i++) {
        if (Weight(g.weights[i], set) <= .5f) continue;
        chosen.Add(i); origin += v[i];
      }
      if (chosen.Count == 0) return;
      origin /= chosen.Count;
      Vector3 axis = new Vector3(0f, -0.1f, 1f).normalized;
      // The 1e-5 floor keeps the division by reach finite when no vertex lies forward of the
      // centroid.
      float reach = 1e-5f;
      foreach (int i in chosen)
        reach = Mathf.Max(reach, Vector3.Dot(orig[i] - origin, axis));
      foreach (int i in chosen) {
        Vector3 o = v[i] - origin;
        float progress = Vector3.Dot(o, axis);
        Vector3 side = o - axis * progress;
        float t = Mathf.Clamp01(progress / reach);
        float height = (progress > 0f ? progress * .5f : progress) +
                       .008f * t;
        v[i] = origin + side * (.75f * (1f - .7f * t)) + axis * height;
      }
    }
    // Limb pinch: verts bound to each upper limb bone are pulled toward
    // the bone segment by 0.45 of their weight.
    static void ThinLimbs(SilverModelData.Group g, Vector3[] v) {
      string[,] limbs = {
        { "LeftArm", "LeftForeArm" }, { "RightArm", "RightForeArm" },
        { "LeftUpLeg", "LeftLeg" }, { "RightUpLeg", "RightLeg" } };
      for (int l = 0; l < limbs.GetLength(0); l++) {
        var a = BonePosition(limbs[l, 0]);
        var b = BonePosition(limbs[l, 1]);
        float len = (b - a).magnitude;
        if (len < 1e-5f) continue;
        var axis = (b - a) / len;
        var set = BoneSet(new[] { limbs[l, 0] });
        for (int i = 0; i < v.Length; i++) {
          float sel = Mathf.Clamp01(Weight(g.weights[i], set));
          if (sel <= 0f) continue;
          float progress = Mathf.Clamp(Vector3.Dot(v[i] - a, axis),
                                       0f, len);
          var point = a + axis * progress;
          v[i] = point + (v[i] - point) * (1f - .45f * sel);
        }
      }
    }

    /// <summary>
    /// Face normals are summed per welded id without normalizing, so larger faces count more. The
    /// sum runs over the group's full triangle list using the new positions, even when a filtered
    /// list is passed for the mesh. Only vertices that moved take a recomputed normal, and one that
    /// would point against the imported normal (dot below −0.5) is flipped to keep the original
    /// facing. The loop indexes the group's arrays by v's indices, so v must match the group's
    /// vertex count.
    /// </summary>
    static Mesh Remesh(SilverModelData.Group g, Vector3[] v,
                       BoneWeight[] w, int[] triangles) {
      int count; var weld = Weld(g.vertices, out count);
      var sum = new Vector3[count];
      for (int t = 0; t + 2 < g.triangles.Length; t += 3) {
        int a = g.triangles[t], b = g.triangles[t + 1], c = g.triangles[t + 2];
        var face = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
        sum[weld[a]] += face; sum[weld[b]] += face; sum[weld[c]] += face;
      }
      var normals = (Vector3[])g.normals.Clone();
      for (int i = 0; i < v.Length; i++) {
        if ((v[i] - g.vertices[i]).sqrMagnitude <= 1e-12f ||
            sum[weld[i]].sqrMagnitude <= 1e-16f) continue;
        var face = sum[weld[i]].normalized;
        normals[i] = Vector3.Dot(face, g.normals[i]) < -.5f
                   ? -face : face;
      }
      var mesh = new Mesh();
      mesh.name = "SilverP06Metal_" + g.material;
      mesh.vertices = v; mesh.normals = normals; mesh.uv = g.uv;
      mesh.boneWeights = w; mesh.bindposes = SilverModelData.bindposes;
      mesh.triangles = triangles;
      mesh.RecalculateBounds(); mesh.RecalculateTangents();
      return mesh;
    }

    // ---- metal sidecar ------------------------------------------------
    // Every hand and finger bone on both sides.
    static HashSet<int> HandBones() {
      var names = new List<string>();
      foreach (string side in new[] { "Left", "Right" }) {
        names.Add(side + "Hand");
        foreach (string finger in fingers) {
          names.Add(side + "Hand" + finger + "1");
          names.Add(side + "Hand" + finger + "2");
        }
      }
      return BoneSet(names);
    }
    static HashSet<int> ShaftBones() {
      return BoneSet(new[] { "LeftLeg", "RightLeg", "LeftKnee", "RightKnee",
                             "Anklet_L", "Anklet_R" });
    }
    /// <summary>
    /// Ties keep the earlier slot, because only a strictly larger weight replaces it. A vertex with
    /// all-zero weights reports slot 0's bone.
    /// </summary>
    static int DominantBone(BoneWeight w) {
      int bone = w.boneIndex0; float best = w.weight0;
      if (w.weight1 > best) { bone = w.boneIndex1; best = w.weight1; }
      if (w.weight2 > best) { bone = w.boneIndex2; best = w.weight2; }
      if (w.weight3 > best) bone = w.boneIndex3;
      return bone;
    }
    // Drops every triangle with a corner whose dominant bone is in the set.
    static int[] WithoutBones(SilverModelData.Group g, HashSet<int> bones) {
      var kept = new List<int>();
      for (int t = 0; t + 2 < g.triangles.Length; t += 3) {
        if (bones.Contains(DominantBone(g.weights[g.triangles[t]])) ||
            bones.Contains(DominantBone(g.weights[g.triangles[t + 1]])) ||
            bones.Contains(DominantBone(g.weights[g.triangles[t + 2]])))
          continue;
        kept.Add(g.triangles[t]);
        kept.Add(g.triangles[t + 1]);
        kept.Add(g.triangles[t + 2]);
      }
      return kept.ToArray();
    }

    /// <summary>
    /// The bind pose carries the builder's model-space geometry into the bone's local space, so the
    /// part follows that bone when skinned. If the bone is missing, no part is added.
    /// </summary>
    static void AddPart(string name, string bone,
                        Builder builder, int kind) {
      int index = SilverModelData.BoneIndexOf(
          SilverModelData.FindNode(bone));
      if (index < 0) return;
      parts.Add(new Part { name = name, bone = bone, kind = kind,
                           mesh = builder.ToMesh(
                               "SilverMetal_" + name,
                               SilverModelData.bindposes[index]) });
    }

    // A cap over each shoe's open upper rim, fanned from the rim's
    // boundary edges to their center.
    static void ShoeCaps() {
      var materials = new[] { "ch_silver_shoeblue", "ch_silver_shoewhite",
        "ch_silver_redglow", "ch_silver_metal", "ch_silver_sole" };
      foreach (string side in new[] { "Left", "Right" }) {
        var ankle = BonePosition(side + "Foot");
        // Which way x points away from the body centre on this side.
        float outward = side == "Left" ? -1f : 1f;
        // Weld by position before counting edges, so split UV seams do
        // not show up as boundary edges.
        var ids = new Dictionary<Vector3Int, int>();
        var edgeCount = new Dictionary<long, int>();
        var edgeEnds = new Dictionary<long, Vector3[]>();
        // Quantizes to a 1e-4 grid, coarser than Weld's, and shares ids across all of the side's
        // materials.
        int Id(Vector3 p) {
          var key = new Vector3Int(Mathf.RoundToInt(p.x * 10000),
                                   Mathf.RoundToInt(p.y * 10000),
                                   Mathf.RoundToInt(p.z * 10000));
          int id;
          if (!ids.TryGetValue(key, out id)) {
            id = ids.Count;
            ids[key] = id;
          }
          return id;
        }
        foreach (string material in materials) {
          var group = Group(material);
          if (group == null) continue;
          int[] triangles;
          Mesh sharedMesh;
          // Prefer the rebuilt mesh's triangles when there is one.
          triangles = meshes.TryGetValue(material, out sharedMesh)
                      ? sharedMesh.triangles : group.triangles;
          for (int t = 0; t + 2 < triangles.Length; t += 3)
            for (int e = 0; e < 3; e++) {
              Vector3 p = group.vertices[triangles[t + e]];
              Vector3 q = group.vertices[triangles[t + (e + 1) % 3]];
              int a = Id(p), b = Id(q);
              // Packs the smaller id into the high 32 bits, so both directions of an edge give one
              // key: ids 3 and 7 give (3 << 32) | 7.
              long key = a < b ? ((long)a << 32) | (uint)b
                                : ((long)b << 32) | (uint)a;
              int count;
              edgeCount[key] = edgeCount.TryGetValue(key, out count)
                               ? count + 1 : 1;
              // Only the last occurrence's endpoints are kept; a boundary edge has just one
              // occurrence.
              edgeEnds[key] = new[] { p, q };
            }
        }

        // Boundary edges above the sole, near the ankle, on the outer side.
        var candidates = new List<Vector3[]>();
        var centerSum = Vector3.zero;
        foreach (var pair in edgeEnds) {
          // A boundary edge belongs to exactly one triangle.
          if (edgeCount[pair.Key] != 1) continue;
          Vector3[] ends = pair.Value;
          var center = (ends[0] + ends[1]) * .5f;
          if (center.y <= .045f) continue;
          if ((center - ankle).magnitude >= .18f) continue;
          if (center.x * outward <= 0f) continue;
          candidates.Add(ends);
          centerSum += ends[0] + ends[1];
        }
        // Fewer than three edges cannot enclose an opening, so that side gets no cap.
        if (candidates.Count < 3) continue;
        // Each edge contributed two endpoints, hence the division by twice the edge count.
        centerSum /= candidates.Count * 2;
        var capBuilder = new Builder();
        foreach (var e in candidates)
          capBuilder.Tri(centerSum, e[0], e[1], centerSum - Vector3.up);
        // 4 is KindCap.
        AddPart("shoecap_" + side, side + "Foot", capBuilder, 4);
      }
    }

    // A flat rune ring on the back of each glove, sized from the psi glow
    // around the hand and seated on the glove's thin side.
    static void HandRunes(SilverModelData.Group glove) {
      var psi = Group("ch_silver_psiglow");
      if (psi == null || glove == null) return;
      foreach (string side in new[] { "Left", "Right" }) {
        int hand = SilverModelData.BoneIndexOf(
            SilverModelData.FindNode(side + "Hand"));
        if (hand < 0) continue;
        var skin = new List<Vector3>();
        for (int i = 0; i < psi.vertices.Length; i++)
          if (DominantBone(psi.weights[i]) == hand) skin.Add(psi.vertices[i]);
        var rail = new List<Vector3>();
        for (int i = 0; i < glove.vertices.Length; i++)
          if (DominantBone(glove.weights[i]) == hand)
            rail.Add(glove.vertices[i]);
        if (skin.Count < 3 || rail.Count < 4) continue;
        Vector3 center = Vector3.zero;
        foreach (var p in skin) center += p;
        center /= skin.Count;
        float radius = 0f;
        foreach (var p in skin) radius = Mathf.Max(radius, (p - center).magnitude);
        radius *= .9f;
        // The ring faces along the glove's thinnest axis, turned toward
        // the glow, and lies in the plane of its largest axis.
        Vector3 railCenter, thinCenter;
        var majorAxis = Axis(rail, out railCenter, true);
        var minorAxis = ThinnestAxis(rail, out thinCenter);
        // Turns the thin axis toward the glow, so the ring sits on that side of the glove.
        if (Vector3.Dot(center - railCenter, minorAxis) < 0f) minorAxis = -minorAxis;
        float side0 = 0f;
        foreach (var rp in rail)
          side0 = Mathf.Max(side0, Mathf.Abs(Vector3.Dot(rp - railCenter, minorAxis)));
        // Example: a half thickness of 0.01 gives an offset of 0.0075 from the glove plane.
        Vector3 base1 = center - minorAxis * Vector3.Dot(center - railCenter, minorAxis) +
                        minorAxis * (side0 * .6f + .0015f);
        // The major axis with its thin-axis component removed. Despite its name, normal and cross
        // together span the ring's plane.
        var frame = majorAxis - minorAxis * Vector3.Dot(majorAxis, minorAxis);
        var normal = frame.normalized;
        var cross = Vector3.Cross(minorAxis, normal);
        const int quadSides = 24;
        var stone = new Builder();
        // Angles are in radians (6.2831853 is 2π). Each of the 24 segments becomes two triangles,
        // and with a radius of 0.03 the inner edge lies at 0.0216.
        for (int q = 0; q < quadSides; q++) {
          float a0 = 6.2831853f * q / quadSides;
          float a1 = 6.2831853f * (q + 1) / quadSides;
          var r0 = normal * Mathf.Cos(a0) + cross * Mathf.Sin(a0);
          var r1 = normal * Mathf.Cos(a1) + cross * Mathf.Sin(a1);
          // The reference point sits one unit behind the ring along the thin axis, so every face
          // is wound to point along the thin axis, toward the glow side.
          var lift = base1 - minorAxis;
          // Flat ring: inner radius is 72% of the outer.
          stone.Tri(base1 + r0 * radius,
                    base1 + r1 * radius,
                    base1 + r0 * radius * .72f, lift);
          stone.Tri(base1 + r1 * radius,
                    base1 + r1 * radius * .72f,
                    base1 + r0 * radius * .72f, lift);
        }
        // 5 is KindRune.
        AddPart("rune_" + side, side + "Hand", stone, 5);
      }
    }


    // Builds every sidecar part into `parts`, all in bind pose.
    static void BuildParts() {
      var mouth = Group("ch_silver_eventmouth");
      if (mouth != null) {
        // (0, 0.72, 0) is the fixed point that each bolt's axis is aimed from.
        var headCenter = new Vector3(0f, .72f, 0f);
        for (int side = -1; side <= 1; side += 2) {
          bool found = false;
          Vector3 top = Vector3.zero;
          // Among the mouth vertices within 0.012 in x of ±0.082 and within 0.014 in y of 0.712,
          // keeps the one with the largest z.
          foreach (var v in mouth.vertices) {
            if (Mathf.Abs(v.x - side * .082f) >= .012f ||
                Mathf.Abs(v.y - .712f) >= .014f) continue;
            if (!found || v.z > top.z) top = v;
            found = true;
          }
          if (!found) continue;
          var axis = (top - headCenter).normalized;
          // Builds a 10-sided cylinder, 0.007 long with a radius of 0.011, starting 0.001 inside
          // the surface along the outward axis.
          AddPart("bolt_" + (side < 0 ? "L" : "R"), "Head",
                  Cylinder(top - axis * .001f, axis, .011f, .007f, 10), 0);
        }
      }

      var cloth = Group("ch_silver_cloth");
      if (cloth != null)
        foreach (string side in new[] { "Left", "Right" }) {
          int hand = SilverModelData.BoneIndexOf(
              SilverModelData.FindNode(side + "Hand"));
          var points = new List<Vector3>();
          for (int i = 0; i < cloth.vertices.Length; i++)
            if (DominantBone(cloth.weights[i]) == hand)
              points.Add(cloth.vertices[i]);
          if (points.Count >= 4) {
            // Palm frame: the glove's largest axis and two axes
            // orthogonal to it.
            Vector3 handCenter, handShort, inward;
            var handMajor = Axis(points, out handCenter, true);
            var handThin = ThinnestAxis(points, out handShort);
            // This is Gram-Schmidt: inwardUnit is perpendicular to the major and thin axes, and
            // thinUnit lies close to the thin axis. handShort receives the same centroid as
            // handCenter.
            inward = Vector3.Cross(handThin, handMajor);
            var inwardUnit = inward.normalized;
            inward = Vector3.Cross(handMajor, inwardUnit);
            var thinUnit = inward.normalized;
            // Two plates along the major axis with a small gap between.
            float left = float.MaxValue, right = float.MinValue;
            foreach (var q in points) {
              float p = Vector3.Dot(q - handCenter, handMajor);
              left = Mathf.Min(left, p); right = Mathf.Max(right, p);
            }
            float mid = (left + right) * .5f;
            // The gap between the plates is 8% of the hand's length along the major axis.
            float half = (right - left) * .04f;
            var plateRanges = new[] { new[] { left, mid - half },
                                      new[] { mid + half, right } };
            for (int slot = 0; slot < 2; slot++) {
              float lo = plateRanges[slot][0], hi = plateRanges[slot][1];
              float across = 0f, height = 0f;
              // The width and height of each plate come from the farthest points within its own
              // range, measured across and along the thin direction.
              foreach (var q in points) {
                float p = Vector3.Dot(q - handCenter, handMajor);
                if (p < lo - 1e-5f || p > hi + 1e-5f) continue;
                across = Mathf.Max(across,
                    Mathf.Abs(Vector3.Dot(q - handCenter, inwardUnit)));
                height = Mathf.Max(height,
                    Mathf.Abs(Vector3.Dot(q - handCenter, thinUnit)));
              }
              if (across <= 0f) continue;
              // The half sizes shrink to 95% of the range length, 85% of the width and 60% of the
              // height, so a range of 0.046 gives a half length of about 0.0219.
              var point = handCenter + handMajor * ((lo + hi) * .5f);
              AddPart("palm" + slot + "_" + side, side + "Hand",
                      Box(point, handMajor, inwardUnit,
                          thinUnit, new Vector3((hi - lo) * .5f * .95f,
                                            across * .85f,
                                            height * .6f)), 3);
            }
          }
          foreach (string finger in fingers) {
            string proxName = side + "Hand" + finger + "1";
            string distName = side + "Hand" + finger + "2";
            // Only the distal bone is required. A missing proximal bone reports the origin, and
            // AddPart drops the parts bound to it.
            int dist = SilverModelData.BoneIndexOf(
                SilverModelData.FindNode(distName));
            if (dist < 0) continue;
            var prox = BonePosition(proxName);
            var distal = BonePosition(distName);
            var bone = distal - prox;
            float boneLength = bone.magnitude;
            var axis = (distal - prox) / Mathf.Max(boneLength, 1e-5f);
            // tip is how far past the distal bone the glove reaches along the finger. 0.03 is used
            // when no glove vertex is dominated by that bone.
            float tip = .03f;
            bool found = false;
            for (int i = 0; i < cloth.vertices.Length; i++) {
              if (DominantBone(cloth.weights[i]) != dist) continue;
              float reach = Vector3.Dot(cloth.vertices[i] - distal, axis);
              if (!found || reach > tip) tip = reach;
              found = true;
            }
            string sideFinger = side + finger;
            // The proximal segment spans the full bone length, and the distal one covers 80% of
            // tip.
            AddPart("finger1_" + sideFinger, proxName,
                    Cylinder(prox, axis, .011f, boneLength, 8), 1);
            AddPart("finger2_" + sideFinger, distName,
                    Cylinder(distal, axis, .0105f, tip * .8f, 8), 1);
            AddPart("knuckle1_" + sideFinger, proxName, Sphere(prox, .015f, 8), 2);
            AddPart("knuckle2_" + sideFinger, distName, Sphere(distal, .014f, 8), 2);
            // Thumb claws are 0.04 long and the others 0.05. Each claw starts 75% of tip past the
            // distal bone.
            float claw = finger == "Thumb" ? .04f : .05f;
            AddPart("claw_" + sideFinger, distName,
                    Cone(distal + axis * (tip * .75f), axis, .0115f,
                         claw, 6), 1);
          }
        }
      ShoeCaps();
      // HandRunes returns at once when cloth is null.
      HandRunes(cloth);

      // A shin shaft from knee to foot and an ankle bead on each leg.
      foreach (string side in new[] { "Left", "Right" }) {
        var leg = BonePosition(side + "Leg");
        var foot = BonePosition(side + "Foot");
        var along = foot - leg;
        float span = along.magnitude;
        // Skips a leg whose Leg and Foot bones coincide.
        if (span <= 1e-4f) continue;
        AddPart("shin_" + side, side + "Leg",
                Cylinder(leg, along / span, .017f, span, 10), 1);
        AddPart("ankle_" + side, side + "Foot",
                Sphere(foot, .03f, 10), 2);
      }
      foreach (string bone in new[] { "LeftForeArm", "RightForeArm",
                                      "LeftLeg", "RightLeg" }) {
        // Arm joints get a radius of 0.03 and leg joints 0.038.
        float radius = bone.Contains("Arm") ? .03f : .038f;
        AddPart("joint_" + bone, bone,
                Sphere(BonePosition(bone), radius, 10), 2);
      }
    }

    // ---- geometry builders --------------------------------------------
    sealed class Builder {
      /// <summary>
      /// Builder stores an unindexed triangle list. Every Tri adds three new vertices with their
      /// own normals, so faces never share vertices and shade flat unless TriSmooth overrides the
      /// normals.
      /// </summary>
      public readonly List<Vector3> vertices = new List<Vector3>();
      public readonly List<Vector3> normals = new List<Vector3>();
      public readonly List<int> triangles = new List<int>();

      // Faces outward from `center` (flips the winding when needed).
      public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 center) {
        // The normal is flipped along with the winding when it points toward center from the
        // face's centroid, so center must lie on the inner side of every face.
        Vector3 n = Vector3.Cross(b - a, c - a);
        if (Vector3.Dot(n, (a + b + c) / 3f - center) < 0f) {
          var swap = b; b = c; c = swap; n = -n;
        }
        n.Normalize();
        int i = vertices.Count;
        vertices.Add(a); vertices.Add(b); vertices.Add(c);
        normals.Add(n); normals.Add(n); normals.Add(n);
        triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
      }

      // Normal is the radial direction from `center`, so a faceted sphere
      // shades smooth.
      public void TriSmooth(Vector3 a, Vector3 b, Vector3 c, Vector3 center) {
        // first marks where Tri's three vertices start, so their normals can be replaced by
        // directions from center.
        int first = vertices.Count;
        Tri(a, b, c, center);
        for (int i = 0; i < 3; i++) {
          var d = vertices[first + i] - center;
          if (d.sqrMagnitude > 1e-12f) normals[first + i] = d.normalized;
        }
      }

      // `toLocal`: model-space position -> bone space.  Normals carry
      // no position, so they go through the rotation part only.
      public Mesh ToMesh(string name, Matrix4x4 toLocal) {
        // Positions take the full affine transform, while normals are renormalized after the
        // transform in case the matrix scales. No UVs or tangents are set, and everything goes
        // into submesh 0.
        var mesh = new Mesh();
        mesh.name = name;
        var local = new List<Vector3>(vertices.Count);
        foreach (var v in vertices) local.Add(toLocal.MultiplyPoint3x4(v));
        mesh.SetVertices(local);
        mesh.SetTriangles(triangles, 0);
        var ln = new List<Vector3>(normals.Count);
        foreach (var n in normals)
          ln.Add(toLocal.MultiplyVector(n).normalized);
        mesh.SetNormals(ln);
        mesh.RecalculateBounds();
        return mesh;
      }
    }

    // Orthonormal pair u, v perpendicular to `axis`.
    static void Basis(Vector3 axis, out Vector3 u, out Vector3 v) {
      // Crossing with up fails when axis is nearly vertical, so right is used instead. v = axis ×
      // u is unit length when axis is unit length, since u is perpendicular to it.
      u = Vector3.Cross(axis, Vector3.up);
      if (u.sqrMagnitude < 1e-6f) u = Vector3.Cross(axis, Vector3.right);
      u.Normalize();
      v = Vector3.Cross(axis, u);
    }

    /// <summary>
    /// Each side step adds two side triangles and one triangle in each end cap, so 10 sides give 40
    /// triangles and 120 vertices. The caps are fans from start and end.
    /// </summary>
    static Builder Cylinder(Vector3 start, Vector3 axis,
                            float radius, float height, int sides) {
      var b = new Builder();
      Vector3 u, v; Basis(axis, out u, out v);
      // Centre is an outward reference for the face winding.
      var center = start + axis * (height * .5f);
      var end = start + axis * height;
      for (int i = 0; i < sides; i++) {
        float a0 = 2f * Mathf.PI * i / sides, a1 = 2f * Mathf.PI * (i + 1) / sides;
        var r0 = (u * Mathf.Cos(a0) + v * Mathf.Sin(a0)) * radius;
        var r1 = (u * Mathf.Cos(a1) + v * Mathf.Sin(a1)) * radius;
        b.Tri(start + r0, start + r1, end + r0, center);
        b.Tri(start + r1, end + r1, end + r0, center);
        b.Tri(start, start + r0, start + r1, center);
        b.Tri(end, end + r1, end + r0, center);
      }
      return b;
    }

    // Six rectangular faces, centered.
    static Builder Box(Vector3 center, Vector3 a0, Vector3 a1, Vector3 a2,
                          Vector3 half) {
      // C maps a corner's signs (−1 or 1 per axis) to a point offset by the half-extents along a0,
      // a1 and a2.
      Vector3 C(int x, int y, int z) {
        return center + a0 * (half.x * x) + a1 * (half.y * y) + a2 * (half.z * z);
      }
      var b = new Builder();
      int[,] faces = { { -1, 0, 0 }, { 1, 0, 0 }, { 0, -1, 0 }, { 0, 1, 0 },
                        { 0, 0, -1 }, { 0, 0, 1 } };
      // Each face fixes one axis at ±1 and walks the other two around a square, split into two
      // triangles wound outward about center.
      for (int f = 0; f < faces.GetLength(0); f++) {
        int x = faces[f, 0], y = faces[f, 1], z = faces[f, 2];
        Vector3 a, bq, c2, d;
        if (x != 0) { a = C(x, -1, -1); bq = C(x, 1, -1); c2 = C(x, 1, 1); d = C(x, -1, 1); }
        else if (y != 0) { a = C(-1, y, -1); bq = C(1, y, -1); c2 = C(1, y, 1); d = C(-1, y, 1); }
        else { a = C(-1, -1, z); bq = C(1, -1, z); c2 = C(1, 1, z); d = C(-1, 1, z); }
        b.Tri(a, bq, c2, center); b.Tri(a, c2, d, center);
      }
      return b;
    }

    // Cone with its base circle of `radius` at `start` and its tip at
    // `height` along `axis`.
    static Builder Cone(Vector3 start, Vector3 axis, float radius,
                       float height, int sides) {
      var b = new Builder();
      Vector3 u, v; Basis(axis, out u, out v);
      var tip = start + axis * height;
      // A point a quarter of the way up lies inside the cone, so using it as the reference winds
      // both the side faces and the base fan outward.
      var apex = start + axis * (height * .25f);
      for (int i = 0; i < sides; i++) {
        float a0 = 2f * Mathf.PI * i / sides, a1 = 2f * Mathf.PI * (i + 1) / sides;
        var r0 = (u * Mathf.Cos(a0) + v * Mathf.Sin(a0)) * radius;
        var r1 = (u * Mathf.Cos(a1) + v * Mathf.Sin(a1)) * radius;
        b.Tri(start + r0, start + r1, tip, apex);
        b.Tri(start, start + r1, start + r0, apex);
      }
      return b;
    }

    // Sphere with position-radial normals so it shades smooth.
    static Builder Sphere(Vector3 center, float radius, int n) {
      // P runs in latitude from the +y pole (theta 0) to the −y pole and in longitude all the way
      // around. In the first and last rows, one triangle of each pair collapses to zero area.
      Vector3 P(int i, int j) {
        float theta = Mathf.PI * i / n;
        float phi = 2f * Mathf.PI * j / n;
        return center + new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi),
              Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi)) * radius;
      }
      var b = new Builder();
      // Builds n rows by n columns with two triangles each, so n = 10 gives 200 triangles and 600
      // vertices.
      for (int i = 0; i < n; i++)
        for (int j = 0; j < n; j++) {
          b.TriSmooth(P(i, j), P(i + 1, j), P(i, j + 1), center);
          b.TriSmooth(P(i, j + 1), P(i + 1, j), P(i + 1, j + 1), center);
        }
      return b;
    }
  }
}
