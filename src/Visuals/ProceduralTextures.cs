using UnityEngine;

namespace MasterPortal.Visuals
{
	/// <summary>
	/// Builds the portal textures entirely at runtime instead of shipping image files.
	/// Value noise gives the stone its mottled albedo. Central differences of the same
	/// height field give the normal map its relief. Every noise layer is built on a
	/// lattice that wraps at the texture edge, so each texture repeats seamlessly.
	/// Values are hashed, so the textures are reproducible from nothing but code.
	/// </summary>
	internal static class ProceduralTextures
	{
		/// <summary>
		/// Every noise period used below must divide this size evenly, or the lattice no longer
		/// wraps at the texture edge and the tiling shows a seam.
		/// </summary>
		private const int Size = 256;

		internal sealed class Pair
		{
			public Texture2D Albedo;
			public Texture2D Normal;
		}

		internal static Pair Granite(int seed)
		{
			float[] height = new float[Size * Size];
			Color[] albedo = new Color[Size * Size];
			Color shadow = new Color(0.27f, 0.27f, 0.28f);
			Color lit = new Color(0.56f, 0.55f, 0.52f);
			for (int y = 0; y < Size; y++)
			{
				for (int x = 0; x < Size; x++)
				{
					float coarse = Fbm(x, y, period: 4, octaves: 4, seed: seed);
					float blocky = Fbm(x, y, period: 32, octaves: 3, seed: seed + 7);
					float flake = Noise(x, y, period: 64, seed: seed + 13);
					float mineral = coarse * 0.65f + blocky * 0.35f;
					Color rock = Color.Lerp(shadow, lit, mineral);
					// The bright-fleck blend reaches at most (1 - 0.82) * 4 = 0.72, so even the
					// brightest fleck keeps some of the rock colour under it.
					if (flake > 0.82f)
					{
						rock = Color.Lerp(rock, new Color(0.75f, 0.73f, 0.7f), (flake - 0.82f) * 4f);
					}
					else if (flake < 0.14f)
					{
						rock *= 0.8f; // dark specks
					}
					albedo[y * Size + x] = rock;
					// The height mixes the layers with different weights than the albedo, so the
					// relief follows the blocky layer while the colour follows the coarse layer.
					height[y * Size + x] = blocky * 0.7f + coarse * 0.3f;
				}
			}
			return Build("masterportal_granite", albedo, height, strength: 2.5f);
		}

		internal static Pair Flagstone(int seed)
		{
			const int courseHeight = 128, stoneWidth = 128;
			float[] height = new float[Size * Size];
			Color[] albedo = new Color[Size * Size];
			// Colour of the joints between the stones.
			Color joint = new Color(0.16f, 0.15f, 0.14f);
			for (int y = 0; y < Size; y++)
			{
				// Every other 128-texel course is shifted by half a stone (64 texels), so the
				// joints in neighbouring courses do not line up.
				int stagger = (y / courseHeight % 2 == 1) ? stoneWidth / 2 : 0; // bond the courses
				for (int x = 0; x < Size; x++)
				{
					int xs = (x + stagger) % Size;
					int col = xs / stoneWidth;
					int dx = Mathf.Min(xs % stoneWidth, stoneWidth - 1 - xs % stoneWidth);
					int dy = Mathf.Min(y % courseHeight, courseHeight - 1 - y % courseHeight);
					// Texels within 4 of a joint line are pure joint; for example, gap 9 gives t =
					// 0.5 on the ramp below.
					int gap = Mathf.Min(dx, dy); // distance to the nearest joint line

					// Each stone gets its own brightness from a hash of its block, while the
					// facet and patina noise stay continuous across the whole surface.
					float block = 0.9f + Hash(col, y / courseHeight, seed) * 0.2f;
					float facet = Fbm(x, y, period: 16, octaves: 3, seed: seed + 3);
					float patina = Fbm(x, y, period: 4, octaves: 2, seed: seed + 11);
					Color stone = Color.Lerp(
						new Color(0.3f, 0.29f, 0.28f),
						new Color(0.58f, 0.56f, 0.52f),
						facet * 0.6f + patina * 0.4f) * block;

					float field;
					Color result;
					if (gap < 4f)
					{
						field = 0f;
						result = joint;
					}
					else
					{
						// Recess at the joint, with the stone edge ramping up from the
						// joint rather than stopping dead at full height.
						float t = Mathf.Clamp01((gap - 4f) / 10f);
						// Stone tops vary between 0.75 and 1.0 with the facet noise, so adjacent
						// stones do not read as one flat plane.
						field = t * (0.75f + facet * 0.25f);
						result = Color.Lerp(stone * 0.75f, stone, t);
					}
					albedo[y * Size + x] = result;
					height[y * Size + x] = field;
				}
			}
			return Build("masterportal_flagstone", albedo, height, strength: 4f);
		}

		internal static Pair HammeredMetal(int seed)
		{
			// Neutral grey albedo; the hammered look comes from the dimpled relief.
			float[] height = new float[Size * Size];
			Color[] albedo = new Color[Size * Size];
			for (int y = 0; y < Size; y++)
			{
				for (int x = 0; x < Size; x++)
				{
					float dimple = Cells(x, y, period: 16, seed: seed);
					float drift = Fbm(x, y, period: 32, octaves: 2, seed: seed + 5);
					float field = dimple * 0.8f + drift * 0.2f;
					float tone = 0.75f + field * 0.25f;
					albedo[y * Size + x] = new Color(tone, tone, tone, 1f);
					height[y * Size + x] = field;
				}
			}
			return Build("masterportal_metal", albedo, height, strength: 1.5f);
		}

		/// <summary>
		/// The bubble's rim texture: a sharp bright ring near the edge of the disc, a
		/// wider soft band around it, an interior that brightens toward the rim, and a
		/// fractal haze layer. Everything outside the disc is transparent; Clamp wrap
		/// keeps the edges from bleeding into each other.
		/// </summary>
		internal static Texture2D BubbleRim(int seed)
		{
			const int size = 256;
			Color[] px = new Color[size * size];
			for (int y = 0; y < size; y++)
			{
				for (int x = 0; x < size; x++)
				{
					float nx = (x + 0.5f) / size * 2f - 1f;
					float ny = (y + 0.5f) / size * 2f - 1f;
					float r = Mathf.Sqrt(nx * nx + ny * ny);
					if (r >= 1f)
					{
						px[y * size + x] = Color.clear;
						continue;
					}
					// Both rings are Gaussians centred at r = 0.93: the limb falls to about 37%
					// within 0.035 of that radius, and the band within 0.09.
					float limb = Mathf.Exp(-Mathf.Pow((r - 0.93f) / 0.035f, 2f));
					float band = Mathf.Exp(-Mathf.Pow((r - 0.93f) / 0.09f, 2f)) * 0.35f;
					// The sixth power keeps the interior near zero until close to the rim; for
					// example, r = 0.5 gives about 0.011.
					float clearing = Mathf.Pow(Mathf.Clamp01(r / 0.93f), 6f) * 0.45f;
					float haze = Mathf.Pow(Fbm(x, y, 8, 3, seed), 3f) * 0.25f * Mathf.Clamp01(r / 0.93f);
					// The clearing and haze stop at the ring radius, so only the Gaussians fade
					// the disc out toward r = 1.
					float v = Mathf.Clamp01(limb + band + (r < 0.93f ? clearing + haze + 0.04f : 0f));
					px[y * size + x] = new Color(v, v, v, v);
				}
			}
			return Upload("masterportal_bubble_rim", px, size, size, TextureWrapMode.Clamp);
		}

		/// <summary>
		/// The bubble film: a broad fractal field whose mid values form bright veins,
		/// plus a finer ripple layer. The colour channels carry the film brightness and
		/// alpha its strength; the texture repeats seamlessly.
		/// </summary>
		internal static Texture2D BubbleFilm(int seed)
		{
			const int size = 256;
			Color[] px = new Color[size * size];
			for (int y = 0; y < size; y++)
			{
				for (int x = 0; x < size; x++)
				{
					float fractal = Fbm(x, y, period: 4, octaves: 4, seed: seed);
					// This peaks at 1 where the fractal value is exactly 0.5 and drops steeply
					// either side, which turns the mid values into thin veins.
					float vein = Mathf.Pow(1f - Mathf.Abs(2f * fractal - 1f), 10f);
					float ripple = Fbm(x, y, period: 8, octaves: 2, seed: seed + 9);
					float film = Mathf.Clamp01(0.55f + ripple * 0.15f + vein * 0.6f);
					float strength = Mathf.Clamp01(0.4f + ripple * 0.1f + vein * 0.6f);
					px[y * size + x] = new Color(film, film, film, strength);
				}
			}
			return Upload("masterportal_bubble_film", px, size, size, TextureWrapMode.Repeat);
		}

		/// <summary>
		/// The luminous billboard texture: a transparent disc with a bright core that
		/// fades out toward the edge.
		/// </summary>
		internal static Texture2D SoftGlow()
		{
			const int size = 128;
			Color[] px = new Color[size * size];
			for (int y = 0; y < size; y++)
			{
				for (int x = 0; x < size; x++)
				{
					float nx = (x + 0.5f) / size * 2f - 1f;
					float ny = (y + 0.5f) / size * 2f - 1f;
					float d2 = nx * nx + ny * ny;
					// The (1 - d2) factor forces the glow to exactly zero at the disc edge, so the
					// Gaussian tail is not cut off at a visible step.
					float v = d2 >= 1f ? 0f : Mathf.Exp(-d2 * 5f) * (1f - d2);
					px[y * size + x] = new Color(v, v, v, v);
				}
			}
			return Upload("masterportal_glow", px, size, size, TextureWrapMode.Clamp);
		}

		/// <summary>
		/// The energy-beam column, 64 wide by 128 tall. A tight bright core runs down
		/// the middle with a wider halo around it. When pulsed, the brightness swells
		/// twice along the height of the texture; otherwise it stays constant. The
		/// texture repeats so it can be scrolled along the beam.
		/// </summary>
		internal static Texture2D EnergyBeam(bool pulsed)
		{
			const int width = 64, height = 128;
			Color[] px = new Color[width * height];
			for (int y = 0; y < height; y++)
			{
				// The phase runs from 0 to 2 down the texture, and its fractional part gives two
				// full pulses. pulse is 1 at y = 0 and y = 64, and 0 at y = 32 and y = 96.
				float phase = y / (float)height * 2f;
				float pulse = pulsed
					? Mathf.Pow(0.5f + 0.5f * Mathf.Cos((phase - Mathf.Floor(phase)) * 2f * Mathf.PI), 4f)
					: 0.6f;
				for (int x = 0; x < width; x++)
				{
					float across = (x + 0.5f) / width - 0.5f;
					// Two-lobe beam profile: a bright narrow core with a wide halo.
					float core = Mathf.Exp(-across * across / (2f * 0.07f * 0.07f));
					// Both are Gaussians; the halo's width of 0.2 is about three times the core's 0.07:
					// at across = 0.1 the core is about 0.36 and the halo about 0.88.
					float halo = Mathf.Exp(-across * across / (2f * 0.2f * 0.2f));
					float brightness = Mathf.Clamp01(
						core * (0.55f + 0.45f * pulse)
						+ halo * (0.25f + 0.35f * pulse));
					float v = Mathf.Clamp01(core * 0.9f + halo * (0.35f + 0.4f * pulse));
					px[y * width + x] = new Color(brightness, brightness, brightness, v);
				}
			}
			return Upload(pulsed ? "masterportal_beam_pulsed" : "masterportal_beam", px, width, height, TextureWrapMode.Repeat);
		}

		private static Texture2D Upload(string name, Color[] pixels, int width, int height, TextureWrapMode wrap)
		{
			Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: true)
			{
				name = name,
				wrapMode = wrap,
				hideFlags = HideFlags.HideAndDontSave
			};
			tex.SetPixels(pixels);
			// The pixels stay CPU-readable after upload because makeNoLongerReadable is false.
			tex.Apply(updateMipmaps: true, makeNoLongerReadable: false);
			return tex;
		}

		// ---- noise ----

		/// <summary>
		/// Smooth lattice value noise in 0..1 with period cells across the texture in
		/// each axis, so the cell size is 256 / period texels and the noise repeats
		/// seamlessly at the texture edge.
		/// </summary>
		private static float Noise(int px, int py, int period, int seed)
		{
			float scale = Size / (float)period;
			float gx = px / scale;
			float gy = py / scale;
			int x0 = Mathf.FloorToInt(gx);
			int y0 = Mathf.FloorToInt(gy);
			float tx = Smooth(gx - x0);
			float ty = Smooth(gy - y0);
			// The +1 neighbours wrap through % period, so the last cell blends back into cell 0;
			// gx stays within 0..period for texels inside the texture.
			float a = Hash(x0 % period, y0 % period, seed);
			float b = Hash((x0 + 1) % period, y0 % period, seed);
			float c = Hash(x0 % period, (y0 + 1) % period, seed);
			float d = Hash((x0 + 1) % period, (y0 + 1) % period, seed);
			return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
		}

		/// <summary>Stacked fractal noise; half the weight per octave.</summary>
		private static float Fbm(int x, int y, int period, int octaves, int seed)
		{
			float v = 0f, w = 0.5f, wsum = 0f;
			// Octaves stop once the period would exceed the texture size, since a finer lattice
			// than one texel adds nothing. At least one octave must run, or wsum stays 0 and the
			// division fails.
			for (int o = 0; o < octaves && period <= Size; o++)
			{
				v += Noise(x, y, period, seed + o * 31) * w;
				wsum += w;
				w *= 0.5f;
				period *= 2;
			}
			// Dividing by the weights actually used keeps the result in 0..1 however many octaves
			// ran.
			return v / wsum;
		}

		/// <summary>Voronoi dome distance in 0..1, tiled per cell.</summary>
		private static float Cells(int px, int py, int period, int seed)
		{
			float scale = Size / (float)period;
			float fx = px / scale, fy = py / scale;
			int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
			float best = 9f;
			// The nearest feature point can lie in any of the eight surrounding cells, so all nine
			// are searched.
			for (int oy = -1; oy <= 1; oy++)
			{
				for (int ox = -1; ox <= 1; ox++)
				{
					int cx = x0 + ox, cy = y0 + oy;
					// The double modulo maps the -1 neighbours of edge cells to period - 1, so the
					// cells tile across the texture edge.
					int wx = ((cx % period) + period) % period, wy = ((cy % period) + period) % period;
					float sx = cx + Hash(wx, wy, seed), sy = cy + Hash(wx, wy, seed + 1);
					best = Mathf.Min(best, (sx - fx) * (sx - fx) + (sy - fy) * (sy - fy));
				}
			}
			// With one point per cell the nearest distance is under √2, and the clamp caps it at
			// 1.
			return Mathf.Clamp01(Mathf.Sqrt(best));
		}

		private static float Smooth(float t) { return t * t * (3f - 2f * t); }

		/// <summary>
		/// Deterministic 0..1 hash of lattice coordinates using integer mixing, so the
		/// textures come out identical on every run.
		/// </summary>
		private static float Hash(int x, int y, int seed)
		{
			// The multiplications overflow and wrap, which is intended mixing; C# does not check
			// this by default.
			int h = x * 374761393 + y * 668265263 + seed * 144269504;
			h = (h ^ (int)((uint)h >> 13)) * 1274126177;
			// Only the low 24 bits are kept, divided by 2^24 - 1, so the result covers 0..1
			// inclusive.
			return ((uint)(h ^ (int)((uint)h >> 16)) & 0x00FFFFFF) / 16777215f;
		}

		/// <summary>
		/// Uploads the albedo and a normal map derived from its height field.
		/// Reading adjacent texels with wraparound keeps the normal map seamless.
		/// </summary>
		private static Pair Build(string name, Color[] albedo, float[] height, float strength)
		{
			Texture2D a = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true)
			{
				name = name,
				wrapMode = TextureWrapMode.Repeat,
				hideFlags = HideFlags.HideAndDontSave
			};
			a.SetPixels(albedo);
			a.Apply(updateMipmaps: true, makeNoLongerReadable: false);

			// linear is true so the encoded vectors are not sRGB-converted when sampled.
			Texture2D n = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true, linear: true)
			{
				name = name + "_n",
				wrapMode = TextureWrapMode.Repeat,
				hideFlags = HideFlags.HideAndDontSave
			};
			Color[] normals = new Color[Size * Size];
			for (int y = 0; y < Size; y++)
			{
				for (int x = 0; x < Size; x++)
				{
					// Neighbours wrap around the edges, so the slopes at the borders match the
					// opposite side and the map stays seamless.
					float right = height[y * Size + (x + 1) % Size];
					float left = height[y * Size + (x + Size - 1) % Size];
					float up = height[((y + 1) % Size) * Size + x];
					float down = height[((y + Size - 1) % Size) * Size + x];
					// Larger strength tilts the normals further for the same height difference; z
					// stays 1 before normalising, so a flat area encodes as (0.5, 0.5, 1).
					Vector3 v = new Vector3(-(right - left) * strength, -(up - down) * strength, 1f).normalized;
					float red = v.x * 0.5f + 0.5f;
					// Each component is remapped from -1..1 to 0..1, and alpha repeats the red
					// value.
					normals[y * Size + x] = new Color(red, v.y * 0.5f + 0.5f, v.z * 0.5f + 0.5f, red);
				}
			}
			n.SetPixels(normals);
			n.Apply(updateMipmaps: true, makeNoLongerReadable: false);

			return new Pair { Albedo = a, Normal = n };
		}
	}
}
