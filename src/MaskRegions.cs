using System;
using System.Collections.Generic;

namespace RealWindows
{

	public static class MaskRegions
	{
		private class Region
		{
			public int id;
			public int area;
			public int openHere;
			public int openNear;
			public int litCount;
			public bool lit;
			public bool tinted;
			public long sumR, sumG, sumB;
			public int meanR, meanG, meanB;
			public Fate fate;
		}


		public const byte Window = 255;

		public const byte Rejected = 64;

		private enum Fate
		{
			Noise,
			Window,
			Rejected
		}

		/// <summary>
		/// Labels seeded regions, judges each as window, rejected or noise, then widens and softens
		/// the result. Output is one byte per pixel: 0 none, 64 rejected, 255 window; with no
		/// window pixel the hard mask is returned unsoftened.
		/// </summary>
		public static byte[] Build(int w, int h, byte[] gloss, byte[] light, byte[] open, byte[] cover, byte[] rgb, MaskParams p, List<string> report)
		{
			int length = w * h;
			int[] array = new int[length];
			byte[] array2 = new byte[length];
			// Opening evidence counts only under cover; "near" widens it by at least 2 pixels, or
			// w/128 (8 for a 1024-wide texture).
			bool[] src = Threshold(open, cover, p.openEvidence);
			bool[] near = Dilate(src, w, h, Math.Max(2, w / 128));
			List<Region> list = new List<Region>();
			// Shared queue sized to the whole texture, reused by every flood fill, since no fill
			// can enqueue a pixel twice.
			int[] array3 = new int[length];
			for (int i = 0; i < length; i++)
			{
				if (cover[i] != 0 && array[i] == 0 && IsSeed(i, gloss, light, open, p))
				{
					Region region = new Region
					{
						id = list.Count + 1
					};
					Collect(i, region, array, array3, w, h, gloss, light, open, cover, p, src, near, rgb);
					list.Add(region);
				}
			}
			// Part-wide facts, gathered first because one region's verdict depends on whether any
			// other region matched these patterns.
			bool flag = false;
			bool flag2 = false;
			bool flag3 = false;
			for (int j = 0; j < list.Count; j++)
			{
				Region region2 = list[j];
				// Lit when at least half its pixels reach the light seed level, e.g. 50 of 100.
				region2.lit = region2.litCount * 2 >= region2.area;
				region2.tinted = region2.meanB - region2.meanR >= p.tintThreshold;
				if (region2.area >= p.minArea && region2.lit && region2.tinted && (float)region2.openNear / (float)region2.area >= p.minOpenLit)
				{
					flag = true;
				}
				if (region2.area >= p.minArea && !region2.lit && region2.tinted && (float)region2.openHere / (float)region2.area >= p.minOpenFraction)
				{
					flag2 = true;
				}
				if (region2.area >= p.minArea && region2.tinted && (float)region2.openNear / (float)region2.area >= p.minOpenLit)
				{
					flag3 = true;
				}
			}
			int num = 0;
			int num2 = 0;
			for (int k = 0; k < list.Count; k++)
			{
				Region region3 = list[k];
				if (region3.area < p.minArea)
				{
					region3.fate = Fate.Noise;
					continue;
				}
				float num3 = (float)region3.openNear / (float)region3.area;
				float num4 = (float)region3.openHere / (float)region3.area;
				// Dark, untinted, unlit region whose brightest mean channel stays within three
				// colour tolerances.
				bool flag4 = !region3.tinted && !region3.lit && Math.Max(region3.meanR, Math.Max(region3.meanG, region3.meanB)) <= p.colourTolerance * 3;
				// Strongly red-shifted unlit region, three tint thresholds of red over blue.
				bool flag5 = !region3.lit && region3.meanR - region3.meanB >= p.tintThreshold * 3 && region3.meanR >= region3.meanG;
				bool flag7;
				// Mode flags are checked in this order, so seedAllCovered overrides the rest and
				// acceptAll applies only when neither seeding mode is set.
				if (p.seedAllCovered)
				{
					flag7 = (num4 >= p.minOpenFraction && !(flag4 && flag3) && !flag5);
				}
				else if (p.seedFromOpenings)
				{
					flag7 = region3.tinted;
				}
				else if (p.acceptAll)
				{
					flag7 = true;
				}
				else if (region3.lit && region3.tinted)
				{
					flag7 = (num3 >= p.minOpenLit);
				}
				else if (region3.lit)
				{
					// A lit but untinted region passes only if no lit tinted region already
					// qualified for the part.
					flag7 = (!flag && num4 >= p.minOpenFraction);
				}
				else
				{
					// Unlit regions are accepted only when the material has no light map.
					flag7 = (!p.hasLightmap && num4 >= p.minOpenFraction && (region3.tinted || (!flag2 && !p.partLit)) && !flag5);
				}
				region3.fate = ((!flag7) ? Fate.Rejected : Fate.Window);
				if (flag7)
				{
					num++;
				}
				else
				{
					num2++;
				}
				if (report != null)
				{
					report.Add($"{(flag7 ? "window" : "rejected")}{((!region3.lit) ? "" : " lit")} area {region3.area} open {num4:P0} colour ({region3.meanR},{region3.meanG},{region3.meanB})");
				}
			}
			for (int l = 0; l < length; l++)
			{
				if (array[l] == 0)
				{
					continue;
				}
				Fate fate = list[array[l] - 1].fate;
				// Only pixels near the region's mean colour become window here; the rest are left
				// 0 so Grow may reclaim them from the core outward.
				if (fate == Fate.Window && IsCore(l, list[array[l] - 1], rgb, p))
				{
					array2[l] = 255;
				}
				else if (fate == Fate.Rejected)
				{
					array2[l] = 64;
				}
			}
			if (num > 0)
			{
				// Islands are not filled when every covered pixel already seeds one region.
				int num7 = p.seedAllCovered ? 0 : FillIslands(w, h, array2, cover, rgb, light, p, array3);
				if (report != null && num7 > 0)
				{
					report.Add($"islands {num7}");
				}
				Grow(w, h, array2, array, list, cover, rgb, light, p, array3);
			}
			if (p.addOpenings)
			{
				for (int m = 0; m < length; m++)
				{
					if (array2[m] == 0 && cover[m] != 0 && open[m] >= p.openEvidence)
					{
						array2[m] = 255;
						num++;
					}
				}
			}
			if (num == 0)
			{
				return array2;
			}
			// Close radius is at least 1, or w/512 (2 for a 1024-wide texture).
			Close(array2, w, h, Math.Max(1, w / 512));
			return Soften(array2, w, h);
		}

		private static bool IsPanel(int i, Region r, byte[] rgb, MaskParams p)
		{
			return r.tinted && rgb[i * 3 + 2] - rgb[i * 3] < p.tintThreshold / 2 && rgb[i * 3] > r.meanR + p.colourTolerance * 3;
		}

		private static bool IsFrame(int i, Region r, byte[] rgb, byte[] light, MaskParams p)
		{
			return r.tinted && Unlit(i, light, p) && DarkNeutral(rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2], Math.Max(r.meanR, Math.Max(r.meanG, r.meanB)), p);
		}

		private static bool Unlit(int i, byte[] light, MaskParams p)
		{
			return p.hasLightmap && light != null && light[i] < p.seedLight;
		}

		private static bool DarkNeutral(int r, int g, int b, int glassTop, MaskParams p)
		{
			return b - r < p.tintThreshold / 2 && Math.Max(r, Math.Max(g, b)) < glassTop - p.colourTolerance;
		}

		/// <summary>
		/// A negative colour tolerance turns off colour checks, making every pixel of a window
		/// region core.
		/// </summary>
		private static bool IsCore(int i, Region r, byte[] rgb, MaskParams p)
		{
			if (p.colourTolerance < 0)
			{
				return true;
			}
			if (IsPanel(i, r, rgb, p))
			{
				return false;
			}
			int num = p.colourTolerance * 2;
			return Math.Abs(rgb[i * 3] - r.meanR) <= num && Math.Abs(rgb[i * 3 + 1] - r.meanG) <= num && Math.Abs(rgb[i * 3 + 2] - r.meanB) <= num;
		}

		private static bool IsSeed(int i, byte[] gloss, byte[] light, byte[] open, MaskParams p)
		{
			if (p.seedAllCovered)
			{
				return true;
			}
			if (!p.seedFromOpenings)
			{
				return gloss[i] >= p.seedGloss || light[i] >= p.seedLight;
			}
			return open[i] >= p.openEvidence;
		}

		/// <summary>
		/// Breadth-first flood fill over 4-neighbours, labelling pixels with r.id and summing area,
		/// opening, light and colour counts. The region id must be nonzero because 0 marks an
		/// unlabelled pixel.
		/// </summary>
		private static void Collect(int start, Region r, int[] label, int[] queue, int w, int h, byte[] gloss, byte[] light, byte[] open, byte[] cover, MaskParams p, bool[] openHere, bool[] openNear, byte[] rgb)
		{
			int num = 0;
			int tail = 0;
			Action<int> visit = delegate (int j)
			{
				if (label[j] == 0 && cover[j] != 0 && IsSeed(j, gloss, light, open, p))
				{
					label[j] = r.id;
					queue[tail++] = j;
				}
			};
			label[start] = r.id;
			queue[tail++] = start;
			while (num < tail)
			{
				int num2 = queue[num++];
				r.area++;
				if (openHere[num2])
				{
					r.openHere++;
				}
				if (openNear[num2])
				{
					r.openNear++;
				}
				if (light[num2] >= p.seedLight)
				{
					r.litCount++;
				}
				r.sumR += rgb[num2 * 3];
				r.sumG += rgb[num2 * 3 + 1];
				r.sumB += rgb[num2 * 3 + 2];
				int x = num2 % w;
				int y = num2 / w;
				if (x > 0)
				{
					visit(num2 - 1);
				}
				if (x < w - 1)
				{
					visit(num2 + 1);
				}
				if (y > 0)
				{
					visit(num2 - w);
				}
				if (y < h - 1)
				{
					visit(num2 + w);
				}
			}
			// Area is at least 1 because the start pixel is always counted, so the division is
			// safe.
			r.meanR = (int)(r.sumR / r.area);
			r.meanG = (int)(r.sumG / r.area);
			r.meanB = (int)(r.sumB / r.area);
		}

		/// <summary>
		/// Finds each 4-connected covered area and turns it fully to window when windows dominate
		/// it; returns the count of areas filled.
		/// </summary>
		private static int FillIslands(int w, int h, byte[] state, byte[] cover, byte[] rgb, byte[] light, MaskParams p, int[] queue)
		{
			int num = 0;
			bool[] seen = new bool[state.Length];
			for (int i = 0; i < state.Length; i++)
			{
				if (cover[i] == 0 || seen[i])
				{
					continue;
				}
				int j = 0;
				int tail = 0;
				int num2 = 0;
				int num3 = 0;
				long num4 = 0L;
				long num5 = 0L;
				long num6 = 0L;
				Action<int> visit = delegate (int k)
				{
					if (cover[k] != 0 && !seen[k])
					{
						seen[k] = true;
						queue[tail++] = k;
					}
				};
				queue[tail++] = i;
				seen[i] = true;
				while (j < tail)
				{
					int l = queue[j++];
					if (state[l] == 255)
					{
						num2++;
						if (rgb != null)
						{
							num4 += rgb[l * 3];
							num5 += rgb[l * 3 + 1];
							num6 += rgb[l * 3 + 2];
						}
					}
					else if (state[l] == 64)
					{
						num3++;
					}
					int x = l % w;
					int y = l / w;
					if (x > 0)
					{
						visit(l - 1);
					}
					if (x < w - 1)
					{
						visit(l + 1);
					}
					if (y > 0)
					{
						visit(l - w);
					}
					if (y < h - 1)
					{
						visit(l + w);
					}
				}
				// Skips areas with too few window pixels, too small a window share, or more
				// rejected than window pixels.
				if (num2 < p.minArea || num2 < tail * p.islandFill || num3 > num2)
				{
					continue;
				}
				num++;
				bool flag = false;
				int num7 = 0;
				if (rgb != null && p.colourTolerance >= 0)
				{
					int r = (int)(num4 / num2);
					int g = (int)(num5 / num2);
					int num8 = (int)(num6 / num2);
					flag = (num8 - r >= p.tintThreshold);
					num7 = Math.Max(r, Math.Max(g, num8));
				}
				for (int m = 0; m < tail; m++)
				{
					int num9 = queue[m];
					// In a tinted island, unlit dark neutral pixels are left as they are, so
					// frames between panes stay out.
					if (!flag || state[num9] == 255 || !Unlit(num9, light, p) || !DarkNeutral(rgb[num9 * 3], rgb[num9 * 3 + 1], rgb[num9 * 3 + 2], num7, p))
					{
						state[num9] = 255;
					}
				}
			}
			return num;
		}

		/// <summary>
		/// Breadth-first growth from core window pixels into unmarked covered neighbours that keep
		/// close to a slowly moving reference colour.
		/// </summary>
		private static void Grow(int w, int h, byte[] state, int[] label, List<Region> regions, byte[] cover, byte[] rgb, byte[] light, MaskParams p, int[] queue)
		{
			int num = w * h;
			float[] refc = new float[num * 3];
			int[] depth = new int[num];
			int num2 = 0;
			int tail = 0;
			int tol = p.colourTolerance;
			Action<int, int> step = delegate (int from, int to)
			{
				if (state[to] != 0 || cover[to] == 0)
				{
					return;
				}
				int num3 = to * 3;
				int num4 = from * 3;
				Region region = regions[label[from] - 1];
				if (IsPanel(to, region, rgb, p) || IsFrame(to, region, rgb, light, p))
				{
					return;
				}
				if (Math.Abs(rgb[num3] - refc[num4]) > tol || Math.Abs(rgb[num3 + 1] - refc[num4 + 1]) > tol || Math.Abs(rgb[num3 + 2] - refc[num4 + 2]) > tol)
				{
					return;
				}
				state[to] = 255;
				label[to] = label[from];
				depth[to] = depth[from] + 1;
				// The reference moves a quarter of the way toward each new pixel, e.g. 100 toward
				// 120 gives 105, so gradual shading passes but a sharp edge stops growth.
				refc[num3] = refc[num4] + (rgb[num3] - refc[num4]) * 0.25f;
				refc[num3 + 1] = refc[num4 + 1] + (rgb[num3 + 1] - refc[num4 + 1]) * 0.25f;
				refc[num3 + 2] = refc[num4 + 2] + (rgb[num3 + 2] - refc[num4 + 2]) * 0.25f;
				queue[tail++] = to;
			};
			for (int i = 0; i < num; i++)
			{
				if (state[i] != 255 || label[i] == 0)
				{
					continue;
				}
				Region region = regions[label[i] - 1];
				if (Math.Abs(rgb[i * 3] - region.meanR) <= tol * 2 && Math.Abs(rgb[i * 3 + 1] - region.meanG) <= tol * 2 && Math.Abs(rgb[i * 3 + 2] - region.meanB) <= tol * 2)
				{
					refc[i * 3] = rgb[i * 3];
					refc[i * 3 + 1] = rgb[i * 3 + 1];
					refc[i * 3 + 2] = rgb[i * 3 + 2];
					queue[tail++] = i;
				}
			}
			while (num2 < tail)
			{
				int num3 = queue[num2++];
				Region region2 = regions[label[num3] - 1];
				// Growth depth is capped per region at sqrt(area)*growLimit+2, so a region of 400
				// pixels with limit 1 spreads at most 22 steps.
				if (depth[num3] >= (int)(Math.Sqrt(region2.area) * p.growLimit) + 2)
				{
					continue;
				}
				int num4 = num3 % w;
				int num5 = num3 / w;
				if (num4 > 0)
				{
					step(num3, num3 - 1);
				}
				if (num4 < w - 1)
				{
					step(num3, num3 + 1);
				}
				if (num5 > 0)
				{
					step(num3, num3 - w);
				}
				if (num5 < h - 1)
				{
					step(num3, num3 + w);
				}
			}
		}

		private static bool[] Threshold(byte[] v, byte[] cover, byte t)
		{
			bool[] array = new bool[v.Length];
			for (int i = 0; i < v.Length; i++)
			{
				array[i] = (cover[i] != 0 && v[i] >= t);
			}
			return array;
		}

		/// <summary>
		/// Square dilation by radius r done as two one-dimensional passes, rows then columns. Each
		/// pass tracks the last set pixel and marks a pixel when one lies within r either side of
		/// it.
		/// </summary>
		private static bool[] Dilate(bool[] src, int w, int h, int r)
		{
			bool[] array = new bool[src.Length];
			bool[] array2 = new bool[src.Length];
			for (int i = 0; i < h; i++)
			{
				// Start far to the left so nothing is marked before the first set pixel.
				int num = -1000000;
				for (int j = 0; j < w + r; j++)
				{
					if (j < w && src[i * w + j])
					{
						num = j;
					}
					int num2 = j - r;
					if (num2 >= 0 && num2 < w && j - num <= 2 * r)
					{
						array[i * w + num2] = true;
					}
				}
			}
			for (int k = 0; k < w; k++)
			{
				int num3 = -1000000;
				for (int l = 0; l < h + r; l++)
				{
					if (l < h && array[l * w + k])
					{
						num3 = l;
					}
					int num4 = l - r;
					if (num4 >= 0 && num4 < h && l - num3 <= 2 * r)
					{
						array2[num4 * w + k] = true;
					}
				}
			}
			return array2;
		}

		/// <summary>
		/// Morphological closing: dilates window pixels, then erodes by dilating the complement.
		/// Only empty pixels are filled, so rejected (64) pixels keep their value.
		/// </summary>
		private static void Close(byte[] state, int w, int h, int r)
		{
			bool[] src = new bool[state.Length];
			for (int i = 0; i < state.Length; i++)
			{
				src[i] = (state[i] == 255);
			}
			bool[] array = Dilate(src, w, h, r);
			bool[] array2 = new bool[state.Length];
			for (int j = 0; j < state.Length; j++)
			{
				array2[j] = !array[j];
			}
			bool[] array3 = Dilate(array2, w, h, r);
			for (int k = 0; k < state.Length; k++)
			{
				if (!array3[k] && state[k] == 0)
				{
					state[k] = 255;
				}
			}
		}

		private static byte[] Soften(byte[] state, int w, int h)
		{
			byte[] array = new byte[state.Length];
			for (int i = 0; i < h; i++)
			{
				for (int j = 0; j < w; j++)
				{
					int num = 0;
					int num2 = 0;
					for (int k = -1; k <= 1; k++)
					{
						int num3 = i + k;
						if (num3 < 0 || num3 >= h)
						{
							continue;
						}
						for (int l = -1; l <= 1; l++)
						{
							int num4 = j + l;
							if (num4 >= 0 && num4 < w)
							{
								num2++;
								if (state[num3 * w + num4] == 255)
								{
									num += 255;
								}
							}
						}
					}
					int num5 = i * w + j;
					// Mean over the 3x3 neighbourhood clipped at the edges, e.g. 4 window pixels
					// of 9 give 113.
					byte b = (byte)(num / num2);
					// A rejected pixel stays at least 64 so it still reads as rejected after
					// blurring.
					array[num5] = ((state[num5] == 64 && b < 64) ? (byte)64 : b);
				}
			}
			return array;
		}
	}

}
