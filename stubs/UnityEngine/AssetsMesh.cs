// Stand-in for the Unity engine (UnityEngine): meshes, which keep their geometry.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Mesh : Object
{
    private Vector3[] _vertices = new Vector3[0];
    private Vector3[] _normals = new Vector3[0];
    private Vector2[] _uv = new Vector2[0];
    private Color32[] _colors32 = new Color32[0];
    private int[] _triangles = new int[0];

    public IndexFormat indexFormat { get; set; }
    public Bounds bounds { get; set; }

    // The arrays are copied in and out, as the engine does.
    public Vector3[] vertices => (Vector3[])_vertices.Clone();

    public Vector2[] uv
    {
        get => (Vector2[])_uv.Clone();
        set => _uv = (Vector2[])value.Clone();
    }

    public Color32[] colors32
    {
        set => _colors32 = (Color32[])value.Clone();
    }

    public int[] triangles => (int[])_triangles.Clone();

    public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();

    public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();

    // Only UV channel 0 is kept.
    public void SetUVs(int channel, List<Vector2> uvs)
    {
        if (channel != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(channel), "only UV channel 0 is kept");
        }
        _uv = uvs.ToArray();
    }

    // A single submesh; each index must name a vertex and fit the index format.
    public void SetTriangles(List<int> triangles, int submesh)
    {
        if (submesh != 0 || triangles.Count % 3 != 0)
        {
            throw new ArgumentException("one submesh of whole triangles expected");
        }

        int limit = indexFormat == IndexFormat.UInt16 ? Math.Min(_vertices.Length, 65536) : _vertices.Length;
        foreach (int index in triangles)
        {
            if (index < 0 || index >= limit)
            {
                throw new ArgumentException($"triangle index {index} out of range in mesh '{name}'");
            }
        }
        _triangles = triangles.ToArray();
    }

    public void RecalculateBounds()
    {
        if (_vertices.Length == 0)
        {
            bounds = default;
            return;
        }

        Bounds box = new Bounds(_vertices[0], Vector3.zero);
        foreach (Vector3 v in _vertices)
        {
            box.Encapsulate(v);
        }
        bounds = box;
    }

    // Tangents only shade normal maps, and nothing is drawn here, so none are kept.
    public void RecalculateTangents()
    {
    }

    // The per-object copy MeshFilter.mesh hands out. Arrays are only ever replaced, never
    // changed in place, so the copy can share them.
    internal Mesh Clone() => new Mesh
    {
        name = name + " Instance",
        indexFormat = indexFormat,
        bounds = bounds,
        _vertices = _vertices,
        _normals = _normals,
        _uv = _uv,
        _colors32 = _colors32,
        _triangles = _triangles
    };
}
