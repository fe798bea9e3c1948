using System;
using System.Collections.Generic;
using UnityEngine;

namespace PolyhedronPQS
{
	/// <summary>
	/// Base for the shapes the settings files name: a cylinder, a hemisphere and a macaroni tube, built by <see cref="PresetFactory"/>. Each cross-section is round or a polygon whose corners are softened by a power mean at corner power p. The normal is worked out numerically from <see cref="UnitRadius"/>.
	/// </summary>
	public abstract class PresetShape : IShape
	{
		/// <summary>Most sides a cross-section may have: 0 is round, otherwise 3 to this.</summary>
		public const int MaxSteps = 64;

		protected readonly int steps; // The sides the shape's cross-section is split into: 0 for round, 3 to MaxSteps otherwise
		private readonly double[] sideCos; // Cosine of each side's direction
		private readonly double[] sideSin; // And their sines
		protected readonly double cornerFactor; // Distance to a corner of the unit polygon: 1 / cos(pi / steps)
		public abstract double UnitRadius(double x, double y, double z, double p);
		public abstract double Bound(double p);

		/// <summary>A shape over the given number of sides (0 for round).</summary>
		protected PresetShape(int steps)
		{
			// Any count outside 3..MaxSteps, including 1, 2 and negatives, builds a round shape.
			// sideCos and sideSin then stay null, and every use of them is guarded by steps being
			// 0.
			if (steps >= 3 && steps <= MaxSteps)
			{
				this.steps = steps;
				this.sideCos = new double[steps];
				this.sideSin = new double[steps];
				for (int i = 0; i < steps; i++)
				{
					// Side i faces angle 2πi/steps in the xz plane. With 4 sides that is 0°, 90°,
					// 180° and 270°.
					double angle = 2 * Math.PI * i / steps;
					this.sideCos[i] = Math.Cos(angle);
					this.sideSin[i] = Math.Sin(angle);
				}
				// Sides sit at distance 1 from the middle, so a corner is 1 / cos(π/steps) out:
				// 1.414 for 4 sides, 1.155 for 6.
				this.cornerFactor = 1.0 / Math.Cos(Math.PI / steps);
			}
			else
			{
				this.steps = 0;
				this.cornerFactor = 1.0;
			}
		}

		/// <summary>The cross-section's norm of (<paramref name="a"/>, <paramref name="b"/>): the largest projection onto a side's direction, softened at power <paramref name="p"/> by a power mean over the sides facing that way; the plain length when round.</summary>
		protected double Rho(double a, double b, double p)
		{
			if (steps == 0) return Math.Sqrt(a * a + b * b);
			double hi = double.NegativeInfinity;
			for (int i = 0; i < steps; i++)
			{
				double d = a * sideCos[i] + b * sideSin[i];
				if (d > hi) hi = d;
			}
			// hi only stays this small for the zero vector: with 3 or more evenly spaced sides,
			// some side always faces any other direction. Returning 0 avoids dividing by hi below,
			// and the negated test also catches NaN.
			if (!(hi > 1e-12)) return 0.0;
			// Power 0 or below is the sharp polygon, just the largest projection.
			if (p <= 0.0) return hi;
			double t = 0.0;
			for (int i = 0; i < steps; i++)
			{
				double d = a * sideCos[i] + b * sideSin[i];
				// Only sides facing the point count. Dividing by hi keeps every term at most 1, so
				// large powers cannot overflow. Example with 4 sides at p = 2: (1, 1) gives hi 1
				// and t 2, so the result is √2, the round length. As p grows the result falls back
				// toward hi.
				if (d > 0.0) t += Math.Pow(d / hi, p);
			}
			return hi * Math.Pow(t, 1.0 / p);
		}

		// (a^p + b^p)^(1/p) over the positive values, or their maximum at power 0 or below
		protected static double Lp(double p, double a, double b)
		{
			double m = Math.Max(a, b);
			// As in Rho, nothing positive or a NaN gives 0. Negative values are left out of the
			// sum.
			if (!(m > 1e-12)) return 0.0;
			if (p <= 0.0) return m;
			double t = 0.0;
			if (a > 0.0) t += Math.Pow(a / m, p);
			if (b > 0.0) t += Math.Pow(b / m, p);
			return m * Math.Pow(t, 1.0 / p);
		}

		/// <summary>The unit normal of the surface in the direction (<paramref name="x"/>, <paramref name="y"/>, <paramref name="z"/>) (any length) at corner power <paramref name="p"/>, worked out numerically.</summary>
		public virtual void Normal(double x, double y, double z, double p, out double ox, out double oy, out double oz)
		{
			NumericNormal(this, x, y, z, p, out ox, out oy, out oz);
		}

		/// <summary>The unit normal of a shape's surface in a direction, from central differences of <see cref="IShape.UnitRadius"/> along two tangent directions. Falls back to straight up for a zero direction and to the direction itself where the result degenerates.</summary>
		public static void NumericNormal(IShape shape, double x, double y, double z, double p, out double ox, out double oy, out double oz)
		{
			double length = Math.Sqrt(x * x + y * y + z * z);
			// A zero direction has no surface point, so straight up is returned instead.
			if (!(length > 1e-12))
			{
				ox = 0.0; oy = 1.0; oz = 0.0;
				return;
			}
			x /= length; y /= length; z /= length;
			// Two directions around the surface point
			double u1 = Math.Abs(x) < 0.9 ? 1.0 : 0.0;
			double u2 = Math.Abs(x) < 0.9 ? 0.0 : 1.0;
			double eax = -z * u2;
			double eay = z * u1;
			double eaz = x * u2 - y * u1;
			double na = Math.Sqrt(eax * eax + eay * eay + eaz * eaz);
			eax /= na; eay /= na; eaz /= na;
			// eb = direction × ea. Both factors are unit and at right angles, so eb is unit too
			// and the three form a frame.
			double ebx = y * eaz - z * eay;
			double eby = z * eax - x * eaz;
			double ebz = x * eay - y * eax;
			// Tilting as d·cos + e·sin by 1e-5 radians keeps each sample at unit length. Each
			// derivative is a central difference over 2e-5 radians.
			double c = Math.Cos(1e-5), s = Math.Sin(1e-5);
			double rt = shape.UnitRadius(x, y, z, p);
			double ra = (shape.UnitRadius(x * c + eax * s, y * c + eay * s, z * c + eaz * s, p)
				 - shape.UnitRadius(x * c - eax * s, y * c - eay * s, z * c - eaz * s, p)) / (2.0 * 1e-5);
			double rb = (shape.UnitRadius(x * c + ebx * s, y * c + eby * s, z * c + ebz * s, p)
				 - shape.UnitRadius(x * c - ebx * s, y * c - eby * s, z * c - ebz * s, p)) / (2.0 * 1e-5);
			// For a surface r(d)·d, the normal points along r·d minus the tangent gradient of r. A
			// sphere's constant r gives the direction itself.
			double nx = rt * x - ra * eax - rb * ebx;
			double ny = rt * y - ra * eay - rb * eby;
			double nz = rt * z - ra * eaz - rb * ebz;
			double ln = Math.Sqrt(nx * nx + ny * ny + nz * nz);
			// The result falls back to the direction when the terms cancel out or come out NaN.
			if (!(ln > 1e-12)) { ox = x; oy = y; oz = z; return; }
			ox = nx / ln; oy = ny / ln; oz = nz / ln;
		}

		/// <summary>The largest <see cref="IShape.UnitRadius"/> over all directions at corner power <paramref name="p"/>, found by refining seed directions and the best samples of a sphere.</summary>
		public double MaxRadius(double p)
		{
			return Extreme(p, true);
		}

		/// <summary>The smallest <see cref="IShape.UnitRadius"/> over all directions at corner power <paramref name="p"/>, found the way <see cref="MaxRadius"/> is.</summary>
		public double MinRadius(double p)
		{
			return Extreme(p, false);
		}

		/// <summary>Extra starting directions a subclass adds for <see cref="MaxRadius"/> and <see cref="MinRadius"/>.</summary>
		protected virtual void AddSeeds(List<double[]> list)
		{
		}

		// Starting directions: the 26 directions to the cube's faces, edges and corners, each side's corner and middle in the middle plane, and a subclass's own
		private List<double[]> Seeds()
		{
			List<double[]> list = new List<double[]>();
			for (int i = -1; i <= 1; i++)
			for (int k = -1; k <= 1; k++)
			for (int s = -1; s <= 1; s++)
			{
				// The zero vector is skipped and the other 26 are normalised, so every seed has
				// the non-zero length Refine divides by.
				if (i == 0 && k == 0 && s == 0) continue;
				double length = Math.Sqrt(i * i + k * k + s * s);
				list.Add(new double[] { i / length, k / length, s / length });
			}
			for (int i = 0; i < steps; i++)
			{
				// Side directions fall on the middles of the sides and angle + π/steps on the
				// corners, both in the y = 0 plane of the cross-section. With steps 0 this loop
				// adds nothing.
				double angle = 2 * Math.PI * i / steps;
				double centre = angle + Math.PI / steps;
				list.Add(new double[] { Math.Cos(angle), 0.0, Math.Sin(angle) });
				list.Add(new double[] { Math.Cos(centre), 0.0, Math.Sin(centre) });
			}
			AddSeeds(list);
			return list;
		}

		// The largest (wantMax) or smallest radius at corner power p: every seed refined, then the 8 best of 2,000 golden spiral samples refined too
		private double Extreme(double p, bool wantMax)
		{
			double sign = wantMax ? 1.0 : -1.0;
			double result = double.NegativeInfinity;
			foreach (double[] s in Seeds()) result = Math.Max(result, Refine(s[0], s[1], s[2], p, sign));
			const int n = 8;
			double[] worstValue = new double[n];
			double[] worstX = new double[n];
			double[] worstY = new double[n];
			double[] worstZ = new double[n];
			for (int i = 0; i < n; i++) worstValue[i] = double.NegativeInfinity;
			const int samples = 2000;
			double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
			for (int i = 0; i < samples; i++)
			{
				// z is spaced evenly in (-1, 1) with a half-step offset, and the angle advances by
				// the golden angle, about 2.39996 radians. This spreads the points evenly over the
				// sphere.
				double z = 1.0 - 2.0 * (i + 0.5) / samples;
				double rad = Math.Sqrt(Math.Max(0.0, 1.0 - z * z));
				double angle = i * golden;
				double x = rad * Math.Cos(angle), y = rad * Math.Sin(angle);
				// The spiral is built around z but handed over as (x, z, y), so its poles lie on
				// the shape's y axis. The worst arrays store the point in that same swapped order.
				double v = sign * UnitRadius(x, z, y, p);
				int k = 0;
				// k finds the lowest of the 8 kept values, and a better sample replaces it, so the
				// 8 best survive.
				for (int j = 1; j < n; j++) if (worstValue[j] < worstValue[k]) k = j;
				if (v > worstValue[k]) { worstValue[k] = v; worstX[k] = x; worstY[k] = z; worstZ[k] = y; }
			}
			for (int i = 0; i < n; i++)
				if (worstValue[i] > double.NegativeInfinity)
					result = Math.Max(result, Refine(worstX[i], worstY[i], worstZ[i], p, sign));
			// The smallest radius is found as the largest of its negation, so the sign is put back
			// here.
			return sign * result;
		}

		// Pattern search for the largest sign * radius: each round tries a 5 x 5 grid of neighbours in the tangent plane and moves to the best, the step halving from 0.05 until it is under 1e-9
		private double Refine(double x, double y, double z, double p, double sign)
		{
			// Seeds and samples are non-zero, so this is never a division by zero.
			double length = Math.Sqrt(x * x + y * y + z * z);
			x /= length; y /= length; z /= length;
			double best = sign * UnitRadius(x, y, z, p);
			double stepSize = 0.05;
			// Halving from 0.05 until the step is under 1e-9 gives 26 rounds of 24 neighbours, 624
			// radius evaluations per start.
			while (stepSize > 1e-9)
			{
				// The tangent frame is rebuilt every round because the point moves. The helper
				// axis is chosen as in NumericNormal.
				double u1 = Math.Abs(x) < 0.9 ? 1.0 : 0.0;
				double u2 = Math.Abs(x) < 0.9 ? 0.0 : 1.0;
				double ax = -z * u2, ay = z * u1, az = x * u2 - y * u1;
				double al = Math.Sqrt(ax * ax + ay * ay + az * az);
				ax /= al; ay /= al; az /= al;
				double bx = y * az - z * ay, by = z * ax - x * az, bz = x * ay - y * ax;
				double bestX = x, bestY = y, bestZ = z;
				// The grid reaches ±2 steps, so the first round looks up to 0.1 away along each
				// tangent.
				for (int i = -2; i <= 2; i++)
				for (int k = -2; k <= 2; k++)
				{
					if (i == 0 && k == 0) continue;
					double px = x + stepSize * (i * ax + k * bx);
					double py = y + stepSize * (i * ay + k * by);
					double pz = z + stepSize * (i * az + k * bz);
					double lp = Math.Sqrt(px * px + py * py + pz * pz);
					px /= lp; py /= lp; pz /= lp;
					double v = sign * UnitRadius(px, py, pz, p);
					// Only a strict improvement moves the point. Otherwise it stays put and the
					// step still halves.
					if (v > best) { best = v; bestX = px; bestY = py; bestZ = pz; }
				}
				x = bestX; y = bestY; z = bestZ;
				stepSize *= 0.5;
			}
			return best;
		}
	}

	/// <summary>
	/// A cylinder standing up around the y axis: its cross-section is the shape's polygon (or round), its half height the vertical radius, and wall and ends meet through a power mean at corner power p.
	/// </summary>
	public sealed class CylinderShape : PresetShape
	{
		private readonly double h; // Half of the cylinder's height, in planet radii

		public CylinderShape(double verticalRadius, int steps) : base(steps)
		{
			this.h = verticalRadius;
		}

		/// <summary>The distance from the middle of the body out to the cylinder's surface along the direction, in multiples of the direction's length; <see cref="Bound"/> where it cannot be found.</summary>
		public override double UnitRadius(double x, double y, double z, double p)
		{
			// The body is where Lp(Rho(x, z), |y| / h) ≤ 1. This measure grows linearly with the
			// vector, so the surface along a direction lies at 1 over it. Example, round with h =
			// 0.5: straight up gives 2 and radius 0.5; sideways gives 1 and radius 1.
			double b = Lp(p, Rho(x, z, p), Math.Abs(y) / h);
			// Only a zero direction brings the measure this low.
			return b > 1e-12 ? 1.0 / b : Bound(p);
		}

		/// <summary>Long enough to be past the cylinder in any direction: the distance to a corner of its rim.</summary>
		public override double Bound(double p)
		{
			// Example: round (corner factor 1) with h = 1 gives √2.
			return Math.Sqrt(cornerFactor * cornerFactor + h * h);
		}
	}

	/// <summary>
	/// A hemisphere: a dome of the given height over a flat base at the given depth, its cross-section the shape's polygon (or round), dome and base meeting through a power mean at corner power p.
	/// </summary>
	public sealed class HemisphereShape : PresetShape
	{
		private readonly double v; // Height of the dome's top, in planet radii
		private readonly double b; // The base's depth below the middle

		public HemisphereShape(double verticalRadius, double baseDepth, int steps) : base(steps)
		{
			this.v = verticalRadius;
			this.b = baseDepth;
		}

		/// <summary>The distance from the middle of the body out to the hemisphere's surface along the direction, in multiples of the direction's length; <see cref="Bound"/> where it cannot be found.</summary>
		public override double UnitRadius(double x, double y, double z, double p)
		{
			double horizontal = Rho(x, z, p);
			double height = y / v;
			double top = Math.Sqrt(horizontal * horizontal + height * height);
			// The base only acts below the middle. Straight down with v = 1 and b = 0.1 gives top
			// 1 and bottom 10, so at power 0 the radius is 0.1, the base depth.
			double bottom = y < 0.0 ? -y / b : 0.0;
			double t = Lp(p, top, bottom);
			return t > 1e-12 ? 1.0 / t : Bound(p);
		}

		/// <summary>The larger of the rim's corner distance and the dome's height.</summary>
		public override double Bound(double p)
		{
			return Math.Max(cornerFactor, v);
		}
	}

	/// <summary>
	/// A macaroni tube: a tube of the given length and radius whose middle line is straight (angle zero) or bent around a ring in the middle plane, with round or square ends. Its cross-section is the shape's polygon (or round) at corner power p. Its surface is found by marching a distance function in from <see cref="Bound"/>.
	/// </summary>
	public sealed class MacaroniShape : PresetShape
	{
		private readonly double theta; // The angle the tube bends through, in radians
		private readonly double squash; // The tube's radius, in planet radii
		private readonly bool roundEnds;
		private readonly bool straight; // A bend too small to treat as a ring: the tube runs along z
		private readonly double ring; // The radius of the ring the tube's middle line follows
		private readonly double shift; // How far the ring is moved along x: ring * sin(theta / 2) / (theta / 2)
		private readonly double sinHalf; // sin(theta / 2) and cos(theta / 2), for the planes the ends lie in
		private readonly double cosHalf;
		private readonly double half; // Half the tube's length
		private readonly double outer; // A radius past which every point is out of the tube
		private readonly double lipschitz; // How much of the distance each marching step takes
		private readonly double minStep; // The smallest marching step, in planet radii

		public MacaroniShape(double length, double angleDegrees, double verticalRadius, int steps, bool roundEnds) : base(steps)
		{
			this.theta = angleDegrees * Math.PI / 180.0;
			this.squash = verticalRadius;
			this.roundEnds = roundEnds;
			// Below 0.001 radians (about 0.06°) the ring radius, length / theta, would exceed 1000
			// lengths, so the tube is laid straight. ring, shift, sinHalf and cosHalf then stay 0
			// and are never read.
			this.straight = theta < 0.001;
			this.half = 0.5 * length;
			if (!straight)
			{
				double phi = 0.5 * theta;
				// Arc length ring × theta equals length, so a bent tube is as long as a straight
				// one. Example: length 6 at 90° gives ring 3.82.
				this.ring = length / theta;
				// r·sin(φ)/φ is the distance from a circle's centre to the centroid of its arc, so
				// this shift puts the middle line's centroid at the body's middle. Example: ring
				// 3.82 at φ = 45° gives shift 3.44.
				this.shift = ring * Math.Sin(phi) / phi;
				this.sinHalf = Math.Sin(phi);
				this.cosHalf = Math.Cos(phi);
			}
			// The farthest point of the middle line, sampled at 201 points, plus the tube's reach and a margin
			double reach = 0.0;
			for (int i = 0; i <= 200; i++)
			{
				double x0, z0;
				Center(2.0 * i / 200 - 1.0, out x0, out z0);
				reach = Math.Max(reach, Math.Sqrt(x0 * x0 + z0 * z0));
			}
			// The cross-section reaches 1 across and squash up and down, times cornerFactor at a
			// corner. Round ends reach 1 further along the line.
			this.outer = reach + cornerFactor * Math.Max(1.0, squash) * 1.6 + (roundEnds ? 1.0 : 0.0) + 0.1;
			// Because h = y / squash, Distance can change up to 1/squash as fast along y. Steps
			// are scaled down by a squash under 1 so they do not cross a thin tube.
			this.lipschitz = 0.8 * Math.Min(1.0, squash);
			// This floor on the step lets marching end even when the distance is tiny but
			// positive.
			this.minStep = 0.0001 * Math.Min(1.0, squash);
		}

		// The point on the middle line at s from -1 to 1: (0, s * half) on a straight tube, at angle s * theta / 2 around the ring on a bent one
		private void Center(double s, out double cx, out double cz)
		{
			if (straight) { cx = 0.0; cz = s * half; return; }
			double t = s * 0.5 * theta;
			cx = ring * Math.Cos(t) - shift;
			cz = ring * Math.Sin(t);
		}

		// How far the point (x, y, z) is out of the tube at corner power p, negative inside it
		private double Distance(double x, double y, double z, double p)
		{
			double h = y / squash;
			double across, along;
			if (straight)
			{
				across = x;
				along = Math.Abs(z) - half;
			}
			else
			{
				// lx and lz are measured from the ring's centre.
				double lx = x + shift, lz = z;
				// Signed distance from the ring circle: positive outside it, negative inside.
				across = Math.Sqrt(lx * lx + lz * lz) - ring;
				// Signed distance past the plane of the nearer end. A point at angle t around the
				// ring, at distance ρ, gives ρ·sin(|t| − θ/2), positive beyond the end.
				along = -lx * sinHalf + Math.Abs(lz) * cosHalf;
			}
			double radial = Rho(across, h, p);
			if (roundEnds)
			{
				// Within the length only the wall counts. Beyond it the end is a cap whose surface
				// lies up to 1 further along.
				if (along <= 0.0) return radial - 1.0;
				return Math.Sqrt(radial * radial + along * along) - 1.0;
			}
			// Square ends: the larger of the wall's and the end's distance, rounded over a width that narrows as the power grows
			double side = radial - 1.0;
			// Example: p = 4 gives width 0.25. Where wall and end distances are equal, the result
			// is 0.0625 above their max, which cuts the edge in. Powers up to 2 use width 0.5, and
			// power 0 or below leaves the edge sharp.
			double width = p > 0.0 ? Math.Min(0.5, 1.0 / p) : 0.0;
			if (width <= 0.0) return Math.Max(side, along);
			double k = Math.Max(width - Math.Abs(side - along), 0.0) / width;
			return Math.Max(side, along) + k * k * width * 0.25;
		}

		/// <summary>The distance from the middle of the body out to the tube's surface along the direction, in multiples of the direction's length: marched in from <see cref="Bound"/> and refined by a false position search between the last points outside and inside.</summary>
		public override double UnitRadius(double x, double y, double z, double p)
		{
			double l = Math.Sqrt(x * x + y * y + z * z);
			// A zero direction gets the outer radius.
			if (!(l > 1e-12)) return outer;
			double dx = x / l, dy = y / l, dz = z / l;
			double a = outer;
			double b = outer;
			double f = Distance(dx * a, dy * a, dz * a, p);
			int n;
			// March in from outer while still outside, for at most 2000 steps. b holds the last
			// point found outside.
			for (n = 0; f > 1e-12 && n < 2000; n++)
			{
				b = a;
				a -= Math.Max(f * lipschitz, minStep);
				// The ray reached the body's middle without entering the tube, so the last outside
				// point is returned.
				if (a <= 0.0) return b / l;
				f = Distance(dx * a, dy * a, dz * a, p);
			}
			// No bracket exists when the march is still outside after the step limit, or is
			// already inside at outer; a stands.
			if (f > 0.0 || b <= a) return a / l;
			// From here lo is inside (fLo ≤ 0) and hi is outside (fHi > 0).
			double lo = a, fLo = f, hi = b, fHi = Distance(dx * hi, dy * hi, dz * hi, p);
			int side = 0;
			// The search stops after 80 rounds or once the bracket is narrower than 1e-13 of
			// outer.
			for (int i = 0; i < 80 && hi - lo > 1e-13 * outer; i++)
			{
				// This is the secant through both ends. It falls back to the midpoint when it
				// leaves the bracket or is NaN, as when fHi equals fLo.
				double m = (lo * fHi - hi * fLo) / (fHi - fLo);
				if (!(m > lo) || !(m < hi)) m = 0.5 * (lo + hi);
				double fM = Distance(dx * m, dy * m, dz * m, p);
				if (fM > 0.0)
				{
					hi = m; fHi = fM;
					// When the same end moves twice running, the other end's value is halved (the
					// Illinois rule), so the secant also moves the stale end.
					if (side == 1) fLo *= 0.5;
					side = 1;
				}
				else
				{
					lo = m; fLo = fM;
					if (side == -1) fHi *= 0.5;
					side = -1;
				}
			}
			// The bracket's middle is divided by l to give multiples of the direction's length.
			return 0.5 * (lo + hi) / l;
		}

		/// <summary>Long enough to be past the tube in any direction: the radius worked out when it was built.</summary>
		public override double Bound(double p)
		{
			return outer;
		}

		// Directions around the middle line's ends and middle: 24 points around the tube at each, out to the corner distance
		protected override void AddSeeds(List<double[]> list)
		{
			// k = -1, 0 and 1 are the start, middle and end of the middle line.
			for (int k = -1; k <= 1; k++)
			{
				double x0, z0;
				Center(k, out x0, out z0);
				// The outward direction across the tube at that point: x on a straight tube, away from the ring's center on a bent one
				double sx, sz;
				if (straight) { sx = 1.0; sz = 0.0; }
				else
				{
					// ax and az point from the ring's centre to the line. Their length is ring,
					// never zero on a bent tube.
					double ax = x0 + shift, az = z0;
					double an = Math.Sqrt(ax * ax + az * az);
					sx = ax / an; sz = az / an;
				}
				for (int i = 0; i < 24; i++)
				{
					double angle = 2.0 * Math.PI * i / 24;
					// These are points on a ring of radius cornerFactor around the line, stretched
					// by squash in y. They are used as directions from the body's middle.
					double ux = x0 + sx * Math.Cos(angle) * cornerFactor, uy = squash * Math.Sin(angle) * cornerFactor, uz = z0 + sz * Math.Cos(angle) * cornerFactor;
					double length = Math.Sqrt(ux * ux + uy * uy + uz * uz);
					if (length > 1e-9) list.Add(new double[] { ux / length, uy / length, uz / length });
				}
			}
		}

		/// <summary>The biggest angle, in degrees, a macaroni tube of the given length and radius can bend through and stay visible from the middle of the body: 180 if that bend is, otherwise found by 40 rounds of bisecting over <see cref="Visible"/>.</summary>
		public static double MaxAngle(double length, double verticalRadius)
		{
			// If a bend of π radians is visible, the answer is 180 at once.
			if (Visible(length, Math.PI, verticalRadius)) return 180.0;
			double lo = 0.0, hi = Math.PI;
			// 40 halvings of [0, π] leave an interval of π / 2^40, about 3e-12 radians. lo always
			// holds a visible bend, so the answer never overshoots. This relies on a bend that is
			// too far staying too far at every larger angle.
			for (int i = 0; i < 40; i++)
			{
				double m = 0.5 * (lo + hi);
				if (Visible(length, m, verticalRadius)) lo = m; else hi = m;
			}
			return lo * 180.0 / Math.PI;
		}

		// Whether a tube bent through theta radians stays visible from the middle of the body: every sampled point on the lines from the middle to the middle line has to lie within 0.7 times the (capped) radius of the middle line
		private static bool Visible(double length, double theta, double verticalRadius)
		{
			if (theta < 1e-3) return true;
			// Thickness counts only up to 1.
			double q = Math.Min(1.0, verticalRadius);
			double half = 0.5 * theta;
			double r = length / theta;
			double shift = r * Math.Sin(half) / half;
			// r − shift is how far the middle of the arc lies from the body's middle. Example:
			// length 6 at 90° gives 3.82 − 3.44 = 0.38, under 0.5.
			if (r - shift > 0.5 * q) return false; // The middle line passes too far from the middle of the body
			// Only half the arc is sampled; the other half is its mirror, and Sign(z) below picks
			// the matching end.
			for (int j = 1; j <= 24; j++)
			{
				double a = half * j / 24.0;
				double x0 = r * Math.Cos(a) - shift, z0 = r * Math.Sin(a);
				for (int k = 1; k < 16; k++)
				{
					double t = k / 16.0;
					// These are points on the line from the body's middle (at shift along x in the
					// ring's frame) to each arc point, at t = 1/16 to 15/16.
					double x = x0 * t + shift, z = z0 * t;
					double rho = Math.Atan2(z, x);
					double d;
					// Within the arc's span the distance is measured to the ring circle; outside
					// it, to the nearer end point.
					if (Math.Abs(rho) <= half) d = Math.Abs(Math.Sqrt(x * x + z * z) - r);
					else
					{
						double ex = r * Math.Cos(half) - x, ez = r * Math.Sin(half) * Math.Sign(z) - z;
						d = Math.Sqrt(ex * ex + ez * ez);
					}
					if (d > 0.7 * q) return false;
				}
			}
			return true;
		}
	}

	/// <summary>
	/// Another shape eased toward a sphere: every radius is <c>baseRadius + amount * (inner - baseRadius)</c>, so amount 0 is the sphere and 1 the shape itself. The inner shape's extremes and bound are given, not worked out.
	/// </summary>
	public sealed class BlendedShape : IShape
	{
		private readonly IShape inner;
		private readonly double amount;
		private readonly double baseRadius;
		private readonly double innerMax;
		private readonly double innerMin;
		private readonly double innerBound;

		public BlendedShape(IShape inner, double amount, double baseRadius, double innerMax, double innerMin, double innerBound)
		{
			this.inner = inner;
			this.amount = amount;
			this.baseRadius = baseRadius;
			this.innerMax = innerMax;
			this.innerMin = innerMin;
			this.innerBound = innerBound;
		}

		/// <summary>The blended radius along the direction, in multiples of the direction's length.</summary>
		public double UnitRadius(double x, double y, double z, double p)
		{
			double length = Math.Sqrt(x * x + y * y + z * z);
			// A zero direction gives the sphere's radius, undivided.
			if (!(length > 1e-12)) return baseRadius;
			// The inner shape is asked with a unit direction, and the blend is divided by length
			// like every other shape's radius. Example: baseRadius 1, amount 0.25 and inner radius
			// 2 give 1.25.
			double r = inner.UnitRadius(x / length, y / length, z / length, p);
			return (baseRadius + amount * (r - baseRadius)) / length;
		}

		/// <summary>The normal of the blended surface, worked out numerically.</summary>
		public void Normal(double x, double y, double z, double p, out double ox, out double oy, out double oz)
		{
			PresetShape.NumericNormal(this, x, y, z, p, out ox, out oy, out oz);
		}

		/// <summary>The inner shape's largest radius, blended.</summary>
		public double MaxRadius(double p)
		{
			// This is the blended shape's largest radius while amount is not negative, because the
			// blend then rises with r.
			return baseRadius + amount * (innerMax - baseRadius);
		}

		/// <summary>The inner shape's smallest radius, blended.</summary>
		public double MinRadius(double p)
		{
			return baseRadius + amount * (innerMin - baseRadius);
		}

		/// <summary>The inner shape's bound, blended, and never under the sphere's radius.</summary>
		public double Bound(double p)
		{
			// The sphere's radius is the floor, even where the inner bound is smaller.
			return Math.Max(baseRadius, baseRadius + amount * (innerBound - baseRadius));
		}
	}

	/// <summary>
	/// Another shape turned by three angles in degrees about the middle of the body. Directions are carried into the shape's frame before it is asked, and normals carried back out.
	/// </summary>
	public sealed class RotatedShape : IShape
	{
		private readonly IShape inner;
		private readonly double rx, ry, rz; // The rotation in degrees: about the z axis first, then the x, then the y

		public RotatedShape(IShape inner, double rotX, double rotY, double rotZ)
		{
			this.inner = inner;
			this.rx = rotX;
			this.ry = rotY;
			this.rz = rotZ;
		}

		/// <summary>The shape's radius along the direction turned into its own frame.</summary>
		public double UnitRadius(double x, double y, double z, double p)
		{
			double lx, ly, lz;
			ToLocal(x, y, z, out lx, out ly, out lz);
			return inner.UnitRadius(lx, ly, lz, p);
		}

		/// <summary>The normal at a point on the shape: the shape's own normal at the direction turned the opposite way, carried back the way it came.</summary>
		public void Normal(double x, double y, double z, double p, out double ox, out double oy, out double oz)
		{
			double lx, ly, lz;
			ToLocal(x, y, z, out lx, out ly, out lz);
			double nx, ny, nz;
			// Rotations keep lengths and angles, so the inner normal only needs turning back.
			inner.Normal(lx, ly, lz, p, out nx, out ny, out nz);
			ToWorld(nx, ny, nz, out ox, out oy, out oz);
		}

		/// <summary>The shape's own, since turning it does not change it.</summary>
		public double MaxRadius(double p)
		{
			// Turning maps directions one to one and keeps radii, so the extremes stay the same.
			return inner.MaxRadius(p);
		}

		/// <summary>The nearest any point on the shape is along any ray: the shape's own, for the same reason.</summary>
		public double MinRadius(double p)
		{
			return inner.MinRadius(p);
		}

		/// <summary>Long enough to be past the shape in any direction: the shape's own, for the same reason.</summary>
		public double Bound(double p)
		{
			return inner.Bound(p);
		}

		/// <summary>The direction (x, y, z) in the turned shape's own frame: turned -ry about y, then -rx about x, then -rz about z.</summary>
		private void ToLocal(double x, double y, double z, out double ox, out double oy, out double oz)
		{
			// These turns undo ToWorld's, each one reversed and applied in the opposite order.
			Turn(ref x, ref y, ref z, 1, -ry);
			Turn(ref x, ref y, ref z, 0, -rx);
			Turn(ref x, ref y, ref z, 2, -rz);
			ox = x; oy = y; oz = z;
		}

		/// <summary>ToLocal's turns, in the opposite order and the other way around.</summary>
		private void ToWorld(double x, double y, double z, out double ox, out double oy, out double oz)
		{
			// World from local is a turn about z, then x, then y, matching the fields' order.
			Turn(ref x, ref y, ref z, 2, rz);
			Turn(ref x, ref y, ref z, 0, rx);
			Turn(ref x, ref y, ref z, 1, ry);
			ox = x; oy = y; oz = z;
		}

		/// <summary>Turns (x, y, z) about axis 0 (x), 1 (y) or 2 (z) by the given degrees (0 is no turn).</summary>
		private static void Turn(ref double x, ref double y, ref double z, int axis, double degrees)
		{
			// An angle of exactly zero skips the trigonometry.
			if (degrees == 0.0) return;
			double c = Math.Cos(degrees * Math.PI / 180.0), s = Math.Sin(degrees * Math.PI / 180.0);
			double u, w;
			// These are right-handed turns: about z, x moves toward y; about x, y moves toward z;
			// about y, z moves toward x.
			if (axis == 2) { u = x * c - y * s; w = x * s + y * c; x = u; y = w; }
			else if (axis == 0) { u = y * c - z * s; w = y * s + z * c; y = u; z = w; }
			else { u = x * c + z * s; w = -x * s + z * c; x = u; z = w; }
		}
	}
}
