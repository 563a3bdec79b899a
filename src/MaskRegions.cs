/*
 * Turns per-pixel evidence maps of size w×h into a window mask. Build flood-fills 4-connected seed
 * pixels into regions, counting area, opening overlap, lit pixels and colour sums. It then sets
 * texture-wide flags from all regions, and those flags decide each region's fate. Accepted regions
 * mark their colour-core pixels 255 and rejected regions mark theirs 64. When any window exists,
 * FillIslands and Grow extend the mask. Close and Soften then smooth it into a 0–255 coverage map.
 * The single queue array is reused by Collect, FillIslands and Grow, each starting from index 0.
 */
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
			/// <summary>
			/// openHere counts pixels in the opening evidence; openNear counts pixels within its
			/// dilation.
			/// </summary>
			public int openHere;
			public int openNear;
			/// <summary>
			/// Pixels whose light value is at least seedLight.
			/// </summary>
			public int litCount;
			public bool lit;
			public bool tinted;
			public long sumR, sumG, sumB;
			public int meanR, meanG, meanB;
			public Fate fate;
		}


		/// <summary>
		/// State values: 255 marks window, 64 marks rejected, and 0 leaves the pixel undecided.
		/// </summary>
		public const byte Window = 255;

		public const byte Rejected = 64;

		private enum Fate
		{
			Noise,
			Window,
			Rejected
		}

		public static byte[] Build(int w, int h, byte[] gloss, byte[] light, byte[] open, byte[] cover, byte[] rgb, MaskParams p, List<string> report)
		{
			// gloss, light, open and cover hold one byte per pixel; rgb holds three, in r, g, b
			// order.
			int length = w * h;
			int[] label = new int[length];
			byte[] state = new byte[length];
			bool[] src = Threshold(open, cover, p.openEvidence);
			// The dilation radius scales with width: w=1024 gives 8, and narrow textures use at
			// least 2.
			bool[] near = Dilate(src, w, h, Math.Max(2, w / 128));
			List<Region> regions = new List<Region>();
			// Each pixel enters the queue at most once per pass, so w×h slots are enough.
			int[] queue = new int[length];
			for (int i = 0; i < length; i++)
			{
				// A label of 0 means unvisited; region ids start at 1, so label−1 indexes regions.
				if (cover[i] != 0 && label[i] == 0 && IsSeed(i, gloss, light, open, p))
				{
					Region region = new Region
					{
						id = regions.Count + 1
					};
					Collect(i, region, label, queue, w, h, gloss, light, open, cover, p, src, near, rgb);
					regions.Add(region);
				}
			}
			// These flags summarise all regions and veto other regions later, so they must be
			// complete before any fate is set.
			bool litTintedOpen = false;
			bool unlitTintedOpen = false;
			bool tintedNearOpen = false;
			for (int j = 0; j < regions.Count; j++)
			{
				Region region = regions[j];
				// Lit when at least half the pixels are lit: an area of 100 with 50 lit pixels
				// counts as lit.
				region.lit = region.litCount * 2 >= region.area;
				// Tinted means blue exceeds red by at least tintThreshold on average.
				region.tinted = region.meanB - region.meanR >= p.tintThreshold;
				if (region.area >= p.minArea && region.lit && region.tinted && (float)region.openNear / region.area >= p.minOpenLit)
				{
					litTintedOpen = true;
				}
				if (region.area >= p.minArea && !region.lit && region.tinted && (float)region.openHere / region.area >= p.minOpenFraction)
				{
					unlitTintedOpen = true;
				}
				if (region.area >= p.minArea && region.tinted && (float)region.openNear / region.area >= p.minOpenLit)
				{
					tintedNearOpen = true;
				}
			}
			int windows = 0;
			int rejected = 0;
			for (int k = 0; k < regions.Count; k++)
			{
				Region region = regions[k];
				if (region.area < p.minArea)
				{
					region.fate = Fate.Noise;
					continue;
				}
				float nearFraction = (float)region.openNear / region.area;
				float openFraction = (float)region.openHere / region.area;
				// Untinted, unlit and dark, with the brightest channel mean at most
				// 3×colourTolerance.
				bool darkNeutral = !region.tinted && !region.lit && Math.Max(region.meanR, Math.Max(region.meanG, region.meanB)) <= p.colourTolerance * 3;
				bool reddish = !region.lit && region.meanR - region.meanB >= p.tintThreshold * 3 && region.meanR >= region.meanG;
				bool accept;
				// The first mode flag that is set decides the branch; the lit and tinted tests
				// apply only when no mode flag is set.
				if (p.seedAllCovered)
				{
					accept = openFraction >= p.minOpenFraction && !(darkNeutral && tintedNearOpen) && !reddish;
				}
				else if (p.seedFromOpenings)
				{
					accept = region.tinted;
				}
				else if (p.acceptAll)
				{
					accept = true;
				}
				else if (region.lit && region.tinted)
				{
					accept = nearFraction >= p.minOpenLit;
				}
				else if (region.lit)
				{
					// Lit but untinted regions lose as soon as any lit tinted region sits near
					// openings.
					accept = !litTintedOpen && openFraction >= p.minOpenFraction;
				}
				else
				{
					// With a lightmap, unlit regions are always rejected in this branch.
					accept = !p.hasLightmap && openFraction >= p.minOpenFraction && (region.tinted || (!unlitTintedOpen && !p.partLit)) && !reddish;
				}
				region.fate = accept ? Fate.Window : Fate.Rejected;
				if (accept)
				{
					windows++;
				}
				else
				{
					rejected++;
				}
				if (report != null)
				{
					report.Add($"{(accept ? "window" : "rejected")}{(region.lit ? " lit" : "")} area {region.area} open {openFraction:P0} colour ({region.meanR},{region.meanG},{region.meanB})");
				}
			}
			// Only colour-core pixels of window regions become 255; the rest stay 0 for Grow to
			// reconsider, and noise regions stay 0.
			for (int l = 0; l < length; l++)
			{
				if (label[l] == 0)
				{
					continue;
				}
				Fate fate = regions[label[l] - 1].fate;
				if (fate == Fate.Window && IsCore(l, regions[label[l] - 1], rgb, p))
				{
					state[l] = Window;
				}
				else if (fate == Fate.Rejected)
				{
					state[l] = Rejected;
				}
			}
			if (windows > 0)
			{
				// In seedAllCovered mode every covered pixel already belongs to a region, so
				// islands are skipped.
				int islands = p.seedAllCovered ? 0 : FillIslands(w, h, state, cover, rgb, light, p, queue);
				if (report != null && islands > 0)
				{
					report.Add($"islands {islands}");
				}
				Grow(w, h, state, label, regions, cover, rgb, light, p, queue);
			}
			if (p.addOpenings)
			{
				for (int m = 0; m < length; m++)
				{
					if (state[m] == 0 && cover[m] != 0 && open[m] >= p.openEvidence)
					{
						state[m] = Window;
						// Counting these lets Close and Soften run even when no region was
						// accepted.
						windows++;
					}
				}
			}
			if (windows == 0)
			{
				// Without windows the raw state returns unsoftened, holding only 0 and 64.
				return state;
			}
			// The closing radius is w/512 with a minimum of 1, so w=2048 gives 4.
			Close(state, w, h, Math.Max(1, w / 512));
			return Soften(state, w, h);
		}

		private static bool IsPanel(int i, Region r, byte[] rgb, MaskParams p)
		{
			// A brighter, untinted pixel inside a tinted region, whose red exceeds the region's
			// red mean by more than 3×tolerance.
			return r.tinted && rgb[i * 3 + 2] - rgb[i * 3] < p.tintThreshold / 2 && rgb[i * 3] > r.meanR + p.colourTolerance * 3;
		}

		private static bool IsFrame(int i, Region r, byte[] rgb, byte[] light, MaskParams p)
		{
			return r.tinted && Unlit(i, light, p) && DarkNeutral(rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2], Math.Max(r.meanR, Math.Max(r.meanG, r.meanB)), p);
		}

		private static bool Unlit(int i, byte[] light, MaskParams p)
		{
			// Always false without a lightmap, which disables the frame test.
			return p.hasLightmap && light != null && light[i] < p.seedLight;
		}

		private static bool DarkNeutral(int r, int g, int b, int glassTop, MaskParams p)
		{
			// Example: with tint 20, tolerance 10 and glassTop 120, pixel (50,50,55) is dark
			// neutral because 5<10 and 55<110.
			return b - r < p.tintThreshold / 2 && Math.Max(r, Math.Max(g, b)) < glassTop - p.colourTolerance;
		}

		private static bool IsCore(int i, Region r, byte[] rgb, MaskParams p)
		{
			// A negative tolerance turns off every colour test, so every pixel counts as core.
			if (p.colourTolerance < 0)
			{
				return true;
			}
			if (IsPanel(i, r, rgb, p))
			{
				return false;
			}
			int limit = p.colourTolerance * 2;
			// Example: with tolerance 10 and mean (40,60,120), pixel (55,60,100) is core because
			// each difference is within 20.
			return Math.Abs(rgb[i * 3] - r.meanR) <= limit && Math.Abs(rgb[i * 3 + 1] - r.meanG) <= limit && Math.Abs(rgb[i * 3 + 2] - r.meanB) <= limit;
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
		/// Breadth-first fill over 4 neighbours. Labelling on enqueue stops duplicates, and
		/// statistics are counted on dequeue. The area is at least 1 because start is counted, so
		/// the means never divide by zero.
		/// </summary>
		private static void Collect(int start, Region r, int[] label, int[] queue, int w, int h, byte[] gloss, byte[] light, byte[] open, byte[] cover, MaskParams p, bool[] openHere, bool[] openNear, byte[] rgb)
		{
			int head = 0;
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
			while (head < tail)
			{
				int px = queue[head++];
				r.area++;
				if (openHere[px])
				{
					r.openHere++;
				}
				if (openNear[px])
				{
					r.openNear++;
				}
				if (light[px] >= p.seedLight)
				{
					r.litCount++;
				}
				r.sumR += rgb[px * 3];
				r.sumG += rgb[px * 3 + 1];
				r.sumB += rgb[px * 3 + 2];
				int x = px % w;
				int y = px / w;
				if (x > 0)
				{
					visit(px - 1);
				}
				if (x < w - 1)
				{
					visit(px + 1);
				}
				if (y > 0)
				{
					visit(px - w);
				}
				if (y < h - 1)
				{
					visit(px + w);
				}
			}
			r.meanR = (int)(r.sumR / r.area);
			r.meanG = (int)(r.sumG / r.area);
			r.meanB = (int)(r.sumB / r.area);
		}

		/// <summary>
		/// Walks every 4-connected component of covered pixels whatever its state. It fills a
		/// component when its window pixels reach minArea and the islandFill share, and are not
		/// outnumbered by rejected pixels.
		/// </summary>
		private static int FillIslands(int w, int h, byte[] state, byte[] cover, byte[] rgb, byte[] light, MaskParams p, int[] queue)
		{
			int filled = 0;
			bool[] seen = new bool[state.Length];
			for (int i = 0; i < state.Length; i++)
			{
				if (cover[i] == 0 || seen[i])
				{
					continue;
				}
				int head = 0;
				int tail = 0;
				int windows = 0;
				int rejected = 0;
				long sumR = 0L;
				long sumG = 0L;
				long sumB = 0L;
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
				while (head < tail)
				{
					int px = queue[head++];
					if (state[px] == Window)
					{
						windows++;
						if (rgb != null)
						{
							sumR += rgb[px * 3];
							sumG += rgb[px * 3 + 1];
							sumB += rgb[px * 3 + 2];
						}
					}
					else if (state[px] == Rejected)
					{
						rejected++;
					}
					int x = px % w;
					int y = px / w;
					if (x > 0)
					{
						visit(px - 1);
					}
					if (x < w - 1)
					{
						visit(px + 1);
					}
					if (y > 0)
					{
						visit(px - w);
					}
					if (y < h - 1)
					{
						visit(px + w);
					}
				}
				// Example: a component of 1000 pixels with islandFill 0.5 needs at least 500
				// window pixels.
				if (windows < p.minArea || windows < tail * p.islandFill || rejected > windows)
				{
					continue;
				}
				filled++;
				bool tinted = false;
				int glassTop = 0;
				if (rgb != null && p.colourTolerance >= 0)
				{
					int r = (int)(sumR / windows);
					int g = (int)(sumG / windows);
					int b = (int)(sumB / windows);
					tinted = b - r >= p.tintThreshold;
					glassTop = Math.Max(r, Math.Max(g, b));
				}
				for (int m = 0; m < tail; m++)
				{
					int px = queue[m];
					// In a tinted island, non-window pixels that are unlit and dark neutral keep
					// their state as frame; when rgb is null, tinted stays false, so rgb is never
					// read.
					if (!tinted || state[px] == Window || !Unlit(px, light, p) || !DarkNeutral(rgb[px * 3], rgb[px * 3 + 1], rgb[px * 3 + 2], glassTop, p))
					{
						state[px] = Window;
					}
				}
			}
			return filled;
		}

		/// <summary>
		/// Breadth-first growth from window pixels near their region's mean colour into covered
		/// pixels with state 0, so rejected pixels are never overwritten. Island pixels with label
		/// 0 are not seeds.
		/// </summary>
		private static void Grow(int w, int h, byte[] state, int[] label, List<Region> regions, byte[] cover, byte[] rgb, byte[] light, MaskParams p, int[] queue)
		{
			int count = w * h;
			float[] refc = new float[count * 3];
			int[] depth = new int[count];
			int head = 0;
			int tail = 0;
			int tol = p.colourTolerance;
			Action<int, int> step = delegate (int from, int to)
			{
				if (state[to] != 0 || cover[to] == 0)
				{
					return;
				}
				int toRgb = to * 3;
				int fromRgb = from * 3;
				Region region = regions[label[from] - 1];
				if (IsPanel(to, region, rgb, p) || IsFrame(to, region, rgb, light, p))
				{
					return;
				}
				// Compared against the parent's reference colour, not the region mean, so slow
				// gradients can be followed.
				if (Math.Abs(rgb[toRgb] - refc[fromRgb]) > tol || Math.Abs(rgb[toRgb + 1] - refc[fromRgb + 1]) > tol || Math.Abs(rgb[toRgb + 2] - refc[fromRgb + 2]) > tol)
				{
					return;
				}
				state[to] = Window;
				label[to] = label[from];
				depth[to] = depth[from] + 1;
				// The reference moves a quarter of the way toward each new pixel: 100 then 120
				// gives 105.
				refc[toRgb] = refc[fromRgb] + (rgb[toRgb] - refc[fromRgb]) * 0.25f;
				refc[toRgb + 1] = refc[fromRgb + 1] + (rgb[toRgb + 1] - refc[fromRgb + 1]) * 0.25f;
				refc[toRgb + 2] = refc[fromRgb + 2] + (rgb[toRgb + 2] - refc[fromRgb + 2]) * 0.25f;
				queue[tail++] = to;
			};
			for (int i = 0; i < count; i++)
			{
				if (state[i] != Window || label[i] == 0)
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
			while (head < tail)
			{
				int px = queue[head++];
				Region region = regions[label[px] - 1];
				// The depth cap grows with region size: an area of 400 and growLimit 0.5 allow a
				// depth of 12.
				if (depth[px] >= (int)(Math.Sqrt(region.area) * p.growLimit) + 2)
				{
					continue;
				}
				int x = px % w;
				int y = px / w;
				if (x > 0)
				{
					step(px, px - 1);
				}
				if (x < w - 1)
				{
					step(px, px + 1);
				}
				if (y > 0)
				{
					step(px, px - w);
				}
				if (y < h - 1)
				{
					step(px, px + w);
				}
			}
		}

		private static bool[] Threshold(byte[] v, byte[] cover, byte t)
		{
			bool[] result = new bool[v.Length];
			for (int i = 0; i < v.Length; i++)
			{
				result[i] = cover[i] != 0 && v[i] >= t;
			}
			return result;
		}

		/// <summary>
		/// Square dilation of radius r done as a row pass and then a column pass. A target is set
		/// when a true cell lies within r on either side, so with r=2 a true cell at column 5 sets
		/// columns 3 to 7. The large negative start keeps early cells unset.
		/// </summary>
		private static bool[] Dilate(bool[] src, int w, int h, int r)
		{
			bool[] rows = new bool[src.Length];
			bool[] result = new bool[src.Length];
			for (int i = 0; i < h; i++)
			{
				int lastSet = -1000000;
				for (int j = 0; j < w + r; j++)
				{
					if (j < w && src[i * w + j])
					{
						lastSet = j;
					}
					int target = j - r;
					if (target >= 0 && target < w && j - lastSet <= 2 * r)
					{
						rows[i * w + target] = true;
					}
				}
			}
			for (int k = 0; k < w; k++)
			{
				int lastSet = -1000000;
				for (int l = 0; l < h + r; l++)
				{
					if (l < h && rows[l * w + k])
					{
						lastSet = l;
					}
					int target = l - r;
					if (target >= 0 && target < h && l - lastSet <= 2 * r)
					{
						result[target * w + k] = true;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Morphological closing: windows are dilated, then the outside is dilated back, and only
		/// pixels with state 0 that the outside cannot reach become windows, so rejected pixels are
		/// kept.
		/// </summary>
		private static void Close(byte[] state, int w, int h, int r)
		{
			bool[] src = new bool[state.Length];
			for (int i = 0; i < state.Length; i++)
			{
				src[i] = state[i] == Window;
			}
			bool[] grown = Dilate(src, w, h, r);
			bool[] outside = new bool[state.Length];
			for (int j = 0; j < state.Length; j++)
			{
				outside[j] = !grown[j];
			}
			bool[] outsideGrown = Dilate(outside, w, h, r);
			for (int k = 0; k < state.Length; k++)
			{
				if (!outsideGrown[k] && state[k] == 0)
				{
					state[k] = Window;
				}
			}
		}

		/// <summary>
		/// 3×3 average of window membership, using fewer cells at the edges: 4 window cells of 9
		/// give 113. Rejected pixels never fall below 64.
		/// </summary>
		private static byte[] Soften(byte[] state, int w, int h)
		{
			byte[] result = new byte[state.Length];
			for (int i = 0; i < h; i++)
			{
				for (int j = 0; j < w; j++)
				{
					int sum = 0;
					int n = 0;
					for (int k = -1; k <= 1; k++)
					{
						int yy = i + k;
						if (yy < 0 || yy >= h)
						{
							continue;
						}
						for (int l = -1; l <= 1; l++)
						{
							int xx = j + l;
							if (xx >= 0 && xx < w)
							{
								n++;
								if (state[yy * w + xx] == Window)
								{
									sum += Window;
								}
							}
						}
					}
					int idx = i * w + j;
					byte v = (byte)(sum / n);
					result[idx] = state[idx] == Rejected && v < Rejected ? Rejected : v;
				}
			}
			return result;
		}
	}

}
