using UnityEngine;

namespace MasterPortal.Visuals
{
	/// <summary>
	/// Rune glyphs drawn into a caller's mesh as beams.
	/// Each glyph is pairs of (x, y) coordinates on a 0-1 grid; every two pairs
	/// form one independent stroke.
	/// </summary>
	internal static class Runes
	{
		// Othala - ancestral possession
		internal const int Othala = 0;

		private static readonly float[][] Glyphs =
		{
			// Othala
			new float[] { 0.5f, 1, 0.15f, 0.62f, 0.5f, 1, 0.85f, 0.62f, 0.15f, 0.62f, 0.85f, 0, 0.85f, 0.62f, 0.15f, 0 },
			// Raidho
			new float[] { 0.25f, 0, 0.25f, 1, 0.25f, 1, 0.75f, 0.76f, 0.75f, 0.76f, 0.25f, 0.52f, 0.25f, 0.52f, 0.8f, 0 },
			// Algiz
			new float[] { 0.5f, 0, 0.5f, 1, 0.5f, 0.5f, 0.12f, 1, 0.5f, 0.5f, 0.88f, 1 },
			// Fehu
			new float[] { 0.25f, 0, 0.25f, 1, 0.25f, 0.72f, 0.8f, 1, 0.25f, 0.42f, 0.8f, 0.7f },
			// Tiwaz
			new float[] { 0.5f, 0, 0.5f, 1, 0.5f, 1, 0.12f, 0.66f, 0.5f, 1, 0.88f, 0.66f },
			// Mannaz
			new float[] { 0.15f, 0, 0.15f, 1, 0.85f, 0, 0.85f, 1, 0.15f, 1, 0.85f, 0.55f, 0.85f, 1, 0.15f, 0.55f },
			// Dagaz
			new float[] { 0.12f, 0, 0.12f, 1, 0.88f, 0, 0.88f, 1, 0.12f, 1, 0.88f, 0, 0.12f, 0, 0.88f, 1 },
			// Ehwaz
			new float[] { 0.15f, 0, 0.15f, 1, 0.85f, 0, 0.85f, 1, 0.15f, 1, 0.5f, 0.6f, 0.5f, 0.6f, 0.85f, 1 }
		};

		internal static int Count { get { return Glyphs.Length; } }

		/// <summary>
		/// Draws a glyph centered at center, its vertical axis along up and its face
		/// pointing along normal. size is the glyph height; stroke thickness and depth
		/// are fixed fractions of that so every rune reads at the same weight.
		/// </summary>
		internal static void Add(MeshBuilder mesh, int index, Vector3 center, Vector3 up, Vector3 normal, float size)
		{
			// The double modulo lets negative or oversized indices wrap onto a valid glyph.
			float[] glyph = Glyphs[(index % Glyphs.Length + Glyphs.Length) % Glyphs.Length];
			up = up.normalized;
			normal = normal.normalized;
			// right is perpendicular to both normal and up, so up and normal should not be
			// parallel, or the cross product is zero.
			Vector3 right = Vector3.Cross(normal, up).normalized;
			float thick = size * 0.11f;
			float depth = size * 0.08f;
			// Glyph coordinate (0,0) lands at the lower-left corner of a size-by-size square
			// around center. The square is raised half the depth along normal so the strokes sit
			// on the surface.
			Vector3 origin = center - right * (size * 0.5f) - up * (size * 0.5f) + normal * (depth * 0.5f);
			// Each stroke uses four values; any trailing values short of a full group are ignored.
			for (int i = 0; i + 3 < glyph.Length; i += 4)
			{
				Vector3 a = origin + right * (glyph[i] * size) + up * (glyph[i + 1] * size);
				Vector3 b = origin + right * (glyph[i + 2] * size) + up * (glyph[i + 3] * size);
				// Each stroke is lengthened by half its thickness at both ends, so strokes that
				// meet at a shared point overlap instead of leaving a notch at the corner.
				Vector3 extend = (b - a).normalized * (thick * 0.5f);
				mesh.Beam(a - extend, b + extend, thick, depth, normal);
			}
		}
	}
}
