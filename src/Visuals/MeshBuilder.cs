/*
 * Accumulates geometry from shape calls into parallel vertex, normal and UV lists plus a triangle
 * index list, and turns it into one Mesh in Build. Each shape method appends its own vertices and
 * writes triangle indices offset from the vertex count at the moment it starts, so shapes can be
 * added in any order and any number before Build. Faces do not share vertices, so every face keeps
 * its own flat normal. Box and Quad take their outward direction from the order of the axes they
 * are given. Ring, Annulus, Frustum and Crystal go through QuadPoints and Triangle, which flip a
 * face that points toward their inside point.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MasterPortal.Visuals;

/// Builds a mesh from simple shapes: positions, normals, UVs and a white vertex colour.
/// Tangents and bounds are recalculated when the mesh is built.
///
/// Faces built from corner points are wound away from a given point inside the shape.
internal sealed class MeshBuilder
{
    /// <summary>
    /// The vertex, normal and UV lists always grow together, so index i in each describes the same
    /// vertex.
    /// </summary>
    private readonly List<Vector3> _vertices = new();
    private readonly List<Vector3> _normals = new();
    private readonly List<Vector2> _uvs = new();
    private readonly List<int> _triangles = new();

    /// <summary>
    /// Only triangles are counted, so a Ribbon with a single point, which adds two vertices and no
    /// triangles, still leaves the builder empty.
    /// </summary>
    internal bool IsEmpty => _triangles.Count == 0;

    /// An oriented box, given its own axes rather than world ones.
    internal void Box(Vector3 center, Vector3 ax, Vector3 ay, Vector3 az, Vector3 half)
    {
        // Each face's normal is Cross of its two in-plane vectors, and the order is chosen so it
        // points outward when Cross(ax, ay) equals az with positive half extents. Right, up and
        // forward satisfy this, since Cross(right, up) is forward.
        Quad(center + az * half.z, ax * half.x, ay * half.y);
        Quad(center - az * half.z, -ax * half.x, ay * half.y);
        Quad(center + ax * half.x, -az * half.z, ay * half.y);
        Quad(center - ax * half.x, az * half.z, ay * half.y);
        Quad(center + ay * half.y, ax * half.x, -az * half.z);
        Quad(center - ay * half.y, ax * half.x, az * half.z);
    }

    /// An axis-aligned box.
    internal void Box(Vector3 center, Vector3 size)
    {
        Box(center, Vector3.right, Vector3.up, Vector3.forward, size * 0.5f);
    }

    /// A beam between two points, standing across the axis between them.
    internal void Beam(Vector3 from, Vector3 to, float width, float depth, Vector3 depthHint)
    {
        float length = Vector3.Distance(from, to);

        // A zero-length beam has no direction, so it adds nothing.
        if (length < 0.0001f)
        {
            return;
        }

        Vector3 along = (to - from) / length;
        // The component of depthHint along the beam is removed. For a beam from (0,0,0) to (0,2,0)
        // with hint (1,1,0), along is up and across is (1,0,0). If the hint is parallel to the
        // beam, Cross with right supplies a perpendicular instead.
        Vector3 across = (depthHint - Vector3.Dot(depthHint, along) * along).normalized;

        if (across.sqrMagnitude < 0.000001f)
        {
            across = Vector3.Cross(along, Vector3.right).normalized;
        }

        // ax is built so that Cross(ax, along) equals across, the same handedness as right, up and
        // forward, which keeps Box's normals outward. In the example above, ax is (0,0,-1), so the
        // width runs along z and the depth along x.
        Vector3 ax = Vector3.Cross(along, across);

        Box((from + to) * 0.5f, ax, along, across, new Vector3(width * 0.5f, length * 0.5f, depth * 0.5f));
    }

    /// A ring in the XY plane around the centre, with its depth along z.
    internal void Ring(Vector3 center, float inner, float outer, float depth, int segments)
    {
        Vector3 back = Vector3.forward * (depth * 0.5f);

        for (int i = 0; i < segments; i++)
        {
            Vector3 fromOut = Radial(Mathf.PI * 2 * i / segments);
            Vector3 toOut = Radial(Mathf.PI * 2 * (i + 1) / segments);
            // The inside point sits at mid radius in the middle of the segment. The front, back,
            // outer and inner quads of that segment all face away from it, so the inner wall faces
            // the centre. With inner 1, outer 2 and 4 segments, segment 0's inside point is at
            // radius 1.5 toward 45 degrees.
            Vector3 inside = center + (fromOut + toOut).normalized * ((inner + outer) * 0.5f);

            Vector3 innerA = center + fromOut * inner;
            Vector3 innerB = center + toOut * inner;
            Vector3 outerA = center + fromOut * outer;
            Vector3 outerB = center + toOut * outer;

            QuadPoints(innerA + back, outerA + back, outerB + back, innerB + back, inside);
            QuadPoints(innerA - back, outerA - back, outerB - back, innerB - back, inside);
            QuadPoints(outerA - back, outerA + back, outerB + back, outerB - back, inside);
            QuadPoints(innerA - back, innerA + back, innerB + back, innerB - back, inside);
        }
    }

    private static Vector3 Radial(float a) => new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);

    /// A flat ring on the ground: its top and its outer and inner walls.
    internal void Annulus(
        Vector3 center, float inner, float outer, float bottom, float top, int segments)
    {
        for (int i = 0; i < segments; i++)
        {
            Vector3 fromOut = Horizontal(Mathf.PI * 2 * i / segments);
            Vector3 toOut = Horizontal(Mathf.PI * 2 * (i + 1) / segments);

            // The inside point is at mid radius and mid height. There is no bottom face, so the
            // ring is open underneath.
            Vector3 inside = center + (fromOut + toOut).normalized * ((inner + outer) * 0.5f)
                + Vector3.up * ((bottom + top) * 0.5f);

            Vector3 innerA = center + fromOut * inner + Vector3.up * bottom;
            Vector3 innerB = center + toOut * inner + Vector3.up * bottom;
            Vector3 outerA = center + fromOut * outer + Vector3.up * bottom;
            Vector3 outerB = center + toOut * outer + Vector3.up * bottom;
            Vector3 height = Vector3.up * (top - bottom);

            QuadPoints(innerA + height, outerA + height, outerB + height, innerB + height, inside);
            QuadPoints(outerA, outerB, outerB + height, outerA + height, inside);
            QuadPoints(innerA, innerB, innerB + height, innerA + height, inside);
        }
    }

    /// A ribbon along a path. UV.x runs across the ribbon, UV.y along it in tiles of
    /// tileLength.
    internal void Ribbon(IList<Vector3> points, IList<Vector3> sides, float width, float tileLength)
    {
        int first = _vertices.Count;

        float along = 0f;

        for (int i = 0; i < points.Count; i++)
        {
            if (i > 0)
            {
                along += Vector3.Distance(points[i - 1], points[i]);
            }

            // The direction along the path uses the points on either side and, at either end, the
            // end point and its single neighbour. sides must hold one entry per point.
            Vector3 towards = (points[Mathf.Min(i + 1, points.Count - 1)]
                - points[Mathf.Max(i - 1, 0)]).normalized;

            Vector3 arm = sides[i] * (width * 0.5f);
            Vector3 normal = Vector3.Cross(towards, sides[i]).normalized;

            _vertices.Add(points[i] - arm);
            _vertices.Add(points[i] + arm);
            _normals.Add(normal);
            _normals.Add(normal);
            // With tileLength 2 and points 0, 1 and 3 metres along the path, V is 0, 0.5 and 1.5.
            _uvs.Add(new Vector2(0f, along / tileLength));
            _uvs.Add(new Vector2(1f, along / tileLength));
        }

        for (int i = 0; i < points.Count - 1; i++)
        {
            int a = first + i * 2;

            // Vertex a is the left edge and a + 1 the right. The winding is fixed here and not
            // checked against the normal.
            _triangles.Add(a);
            _triangles.Add(a + 2);
            _triangles.Add(a + 1);

            _triangles.Add(a + 1);
            _triangles.Add(a + 2);
            _triangles.Add(a + 3);
        }
    }

    /// A flat disc lying in the XY plane around the centre, facing +z.
    internal void Disc(Vector3 center, float radius, int segments, float uvScale = 1f)
    {
        int first = _vertices.Count;

        _vertices.Add(center);
        _normals.Add(Vector3.forward);
        _uvs.Add(new Vector2(0.5f, 0.5f) * uvScale);

        // The rim gets segments + 1 vertices, the last repeating the first position, so triangle i
        // can use first + 2 + i without wrapping back.
        for (int i = 0; i <= segments; i++)
        {
            float angle = Mathf.PI * 2 * i / segments;
            Vector3 edge = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);

            _vertices.Add(center + edge * radius);
            _normals.Add(Vector3.forward);
            // uvScale multiplies the whole UV, including the centre. With uvScale 2, the centre
            // sits at (1,1) and the rim spans 0 to 2.
            _uvs.Add(new Vector2(0.5f + edge.x * 0.5f, 0.5f + edge.y * 0.5f) * uvScale);
        }

        for (int i = 0; i < segments; i++)
        {
            _triangles.Add(first);
            _triangles.Add(first + 1 + i);
            _triangles.Add(first + 2 + i);
        }
    }

    private static Vector3 Horizontal(float a) => new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));

    /// A quad given its corners in order, wound away from a point inside the shape.
    private void QuadPoints(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 inside)
    {
        Vector3 normal = Vector3.Cross(b - a, c - a).normalized;

        // The centroid minus the inside point gives the outward direction. If the normal opposes
        // it, swapping b and d reverses the corner order, which flips both triangles. The corners
        // must go around the edge in order and lie close to one plane.
        if (Vector3.Dot(normal, (a + b + c + d) * 0.25f - inside) < 0f)
        {
            (b, d) = (d, b);
            normal = -normal;
        }

        int i0 = _vertices.Count;

        _vertices.Add(a);
        _vertices.Add(b);
        _vertices.Add(c);
        _vertices.Add(d);

        for (int i = 0; i < 4; i++)
        {
            _normals.Add(normal);
        }

        _uvs.Add(Planar(a, normal));
        _uvs.Add(Planar(b, normal));
        _uvs.Add(Planar(c, normal));
        _uvs.Add(Planar(d, normal));

        _triangles.Add(i0);
        _triangles.Add(i0 + 1);
        _triangles.Add(i0 + 2);

        _triangles.Add(i0);
        _triangles.Add(i0 + 2);
        _triangles.Add(i0 + 3);
    }

    /// A straight column with flat ends.
    internal void Prism(Vector3 center, float radius, float bottom, float top, int sides)
    {
        Frustum(center, radius, radius, bottom, top, sides);
    }

    /// A column whose ends are not the same size.
    internal void Frustum(
        Vector3 center, float bottomRadius, float topRadius, float bottom, float top, int sides)
    {
        Vector3 mid = center + Vector3.up * ((bottom + top) * 0.5f);

        // Corners rotated half a side.
        float turn = Mathf.PI / sides;

        for (int i = 0; i < sides; i++)
        {
            Vector3 a = Horizontal(turn + Mathf.PI * 2 * i / sides);
            Vector3 b = Horizontal(turn + Mathf.PI * 2 * (i + 1) / sides);

            Vector3 bottomA = center + a * bottomRadius + Vector3.up * bottom;
            Vector3 bottomB = center + b * bottomRadius + Vector3.up * bottom;
            Vector3 topA = center + a * topRadius + Vector3.up * top;
            Vector3 topB = center + b * topRadius + Vector3.up * top;

            QuadPoints(bottomA, bottomB, topB, topA, mid);
            // The caps are fans from the axis, and mid as the inside point turns the top cap
            // upward and the bottom cap downward.
            Triangle(center + Vector3.up * top, topA, topB, mid);
            Triangle(center + Vector3.up * bottom, bottomA, bottomB, mid);
        }
    }

    /// A UV sphere with its poles on the y axis.
    internal void Sphere(Vector3 center, float radius, int rings, int segments, float uTiles)
    {
        int first = _vertices.Count;

        for (int ring = 0; ring <= rings; ring++)
        {
            // v runs from 0 to pi, so ring 0 is the top pole, where y is cos 0 = 1. The ring count
            // also sets V from 0 at the top to 1 at the bottom.
            float v = Mathf.PI * ring / rings;

            for (int seg = 0; seg <= segments; seg++)
            {
                float u = Mathf.PI * 2 * seg / segments;

                Vector3 dir = new Vector3(Mathf.Sin(v) * Mathf.Cos(u), Mathf.Cos(v), Mathf.Sin(v) * Mathf.Sin(u));

                _vertices.Add(center + dir * radius);
                _normals.Add(dir);
                _uvs.Add(new Vector2(uTiles * seg / segments, (float)ring / rings));
            }
        }

        // Each row repeats its first vertex at the end, so U can run from 0 to uTiles around the
        // seam. For 2 rings and 4 segments this gives 3 × 5 = 15 vertices and 2 × 4 × 2 = 16
        // triangles.
        int row = segments + 1;

        for (int ring = 0; ring < rings; ring++)
        {
            for (int seg = 0; seg < segments; seg++)
            {
                int a = first + ring * row + seg;
                int b = a + row;

                _triangles.Add(a);
                _triangles.Add(a + 1);
                _triangles.Add(b);

                _triangles.Add(a + 1);
                _triangles.Add(b + 1);
                _triangles.Add(b);
            }
        }
    }

    /// A crystal: a bipyramid with a point above and below a ring of sides.
    internal void Crystal(Vector3 center, float length, float radius, int sides)
    {
        Vector3 pointTop = center + Vector3.up * (length * 0.5f);
        Vector3 pointBottom = center - Vector3.up * (length * 0.5f);

        Vector3[] waist = new Vector3[sides];

        for (int i = 0; i < sides; i++)
        {
            float angle = Mathf.PI * 2 * i / sides;
            waist[i] = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
        }

        for (int i = 0; i < sides; i++)
        {
            Vector3 a = waist[i];
            // The modulo closes the waist, so the last side joins back to the first. The centre as
            // the inside point turns every face outward.
            Vector3 b = waist[(i + 1) % sides];

            Triangle(pointTop, a, b, center);
            Triangle(pointBottom, a, b, center);
        }
    }

    internal void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector3 inside)
    {
        Vector3 normal = Vector3.Cross(b - a, c - a).normalized;

        // The face's centroid is compared with the inside point, and swapping b and c reverses the
        // winding when the normal faces inward.
        if (Vector3.Dot(normal, (a + b + c) / 3f - inside) < 0f)
        {
            (b, c) = (c, b);
            normal = -normal;
        }

        int i0 = _vertices.Count;

        _vertices.Add(a);
        _vertices.Add(b);
        _vertices.Add(c);

        _normals.Add(normal);
        _normals.Add(normal);
        _normals.Add(normal);

        _uvs.Add(Planar(a, normal));
        _uvs.Add(Planar(b, normal));
        _uvs.Add(Planar(c, normal));

        _triangles.Add(i0);
        _triangles.Add(i0 + 1);
        _triangles.Add(i0 + 2);
    }

    /// Flat projection onto the plane a face points away from, in metres, so the texture
    /// carries the same scale whichever way the face leans.
    private static Vector2 Planar(Vector3 p, Vector3 normal)
    {
        Vector3 n = new Vector3(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z));

        // The dominant normal axis picks the projection, and ties go to y first, then x. A normal
        // of (0.6, 0.8, 0) uses (x, z), and (0.7, 0, 0.7) uses (z, y).
        if (n.y >= n.x && n.y >= n.z)
        {
            return new Vector2(p.x, p.z);
        }

        return n.x >= n.z ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y);
    }

    private void Quad(Vector3 center, Vector3 u, Vector3 v)
    {
        Vector3 normal = Vector3.Cross(u, v).normalized;

        int i0 = _vertices.Count;

        _vertices.Add(center - u - v);
        _vertices.Add(center + u - v);
        _vertices.Add(center + u + v);
        _vertices.Add(center - u + v);

        for (int i = 0; i < 4; i++)
        {
            _normals.Add(normal);
        }

        // UVs in metres, offset by the face's centre so equal blocks do not all start on
        // the same spot of the texture.
        float w = u.magnitude * 2f;
        float h = v.magnitude * 2f;
        // Half-vector u of length 0.5 gives w = 1, so one texture tile spans one metre of face.
        Vector2 origin = new Vector2(center.x + center.z, center.y);

        _uvs.Add(origin);
        _uvs.Add(origin + new Vector2(w, 0f));
        _uvs.Add(origin + new Vector2(w, h));
        _uvs.Add(origin + new Vector2(0f, h));

        _triangles.Add(i0);
        _triangles.Add(i0 + 1);
        _triangles.Add(i0 + 2);

        _triangles.Add(i0);
        _triangles.Add(i0 + 2);
        _triangles.Add(i0 + 3);
    }

    internal Mesh Build(string name)
    {
        Mesh mesh = new()
        {
            name = name
        };

        // 32 bit indices once there are more vertices than 16 bit indices can safely address.
        if (_vertices.Count > 65_000)
        {
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }

        // Vertices are set before triangles because triangle indices are checked against the
        // vertex count. Normals and UV channel 0 must also be in place before RecalculateTangents,
        // which uses them.
        mesh.SetVertices(_vertices);
        mesh.SetNormals(_normals);
        mesh.SetUVs(0, _uvs);

        // Every vertex gets opaque white.
        Color32[] colours = new Color32[_vertices.Count];

        for (int i = 0; i < colours.Length; i++)
        {
            colours[i] = new Color32(255, 255, 255, 255);
        }

        mesh.colors32 = colours;

        mesh.SetTriangles(_triangles, 0);

        mesh.RecalculateTangents();

        mesh.RecalculateBounds();

        return mesh;
    }
}
