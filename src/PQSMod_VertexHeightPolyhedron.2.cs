using System;
using System.Collections.Generic;
using UnityEngine;

namespace PolyhedronPQS
{
    /// <summary>
    /// The mod. Applies the shape as a height offset on the sphere's terrain, so that the terrain
    /// and OnVertexBuildHeight follow the shape.
    /// </summary>
    public class PQSMod_VertexHeightPolyhedron : PQSMod
    {
        /// <summary>
        /// Easy preset. None (default) keeps whatever <see cref="faces" /> and <see cref="layout" />
        /// build. Cylinder, Hemisphere and Macaroni take their numbers from the
        /// <see cref="cylinder" />, <see cref="hemisphere" /> and <see cref="macaroni" /> settings
        /// nodes (see <see cref="IPresetSettings" />), and preset wins over <see cref="faces" /> and
        /// <see cref="layout" />.
        /// </summary>
        public GeometricPreset geometricPreset = GeometricPreset.None;

        /// <summary>The Cylinder settings node.</summary>
        public CylinderSettings cylinder
        {
            // A fresh copy is built from the fields on each read, so editing the returned object
            // changes nothing until it is assigned back.
            get { return new CylinderSettings { verticalRadius = cylinderVerticalRadius, steps = cylinderSteps }; }
            set
            {
                // A null node stores the defaults of a new CylinderSettings.
                CylinderSettings s = value != null ? value : new CylinderSettings();
                cylinderVerticalRadius = s.verticalRadius;
                cylinderSteps = s.steps;
            }
        }

        /// <summary>The Hemisphere settings node.</summary>
        public HemisphereSettings hemisphere
        {
            // A fresh copy on each read; assign it back to apply changes.
            get { return new HemisphereSettings { verticalRadius = hemisphereVerticalRadius, baseDepth = hemisphereBaseDepth, steps = hemisphereSteps }; }
            set
            {
                // A null node stores the defaults of a new HemisphereSettings.
                HemisphereSettings s = value != null ? value : new HemisphereSettings();
                hemisphereVerticalRadius = s.verticalRadius;
                hemisphereBaseDepth = s.baseDepth;
                hemisphereSteps = s.steps;
            }
        }

        /// <summary>The Macaroni settings node.</summary>
        public MacaroniSettings macaroni
        {
            // A fresh copy on each read; assign it back to apply changes.
            get { return new MacaroniSettings { angle = macaroniAngle, length = macaroniLength, verticalRadius = macaroniVerticalRadius, steps = macaroniSteps, roundEnds = macaroniRoundEnds }; }
            set
            {
                // A null node stores the defaults of a new MacaroniSettings.
                MacaroniSettings s = value != null ? value : new MacaroniSettings();
                macaroniAngle = s.angle;
                macaroniLength = s.length;
                macaroniVerticalRadius = s.verticalRadius;
                macaroniSteps = s.steps;
                macaroniRoundEnds = s.roundEnds;
            }
        }

        /// <summary>Numbers behind the preset settings nodes.</summary>
        public double cylinderVerticalRadius = 1;
        public double hemisphereVerticalRadius = 1;
        public double hemisphereBaseDepth = 0.1;
        public double macaroniAngle = 90;
        public double macaroniLength = 6;
        public double macaroniVerticalRadius = 1;

        /// <summary>How much of the shape to use. 0 keeps none of it (a normal sphere), 5 keeps all of it.</summary>
        public double uniformity = 5;

        /// <summary>Largest a uniformity can be. This is the whole of the shape.</summary>
        public const double MaxUniformity = 5;

        /// <summary>Sampling steps of the presets.</summary>
        public int cylinderSteps;
        public int hemisphereSteps;
        public int macaroniSteps;
        public bool macaroniRoundEnds;

        /// <summary>
        /// Where the hard edges go. 0 keeps the shape off (a normal sphere), below 4 or above 30
        /// keep it off too, since they cannot form a closed, roughly rounded solid.
        /// </summary>
        public int faces;

        public PolyhedronLayout layout = PolyhedronLayout.Auto;

        /// <summary>
        /// Whether the outermost (Circumradius) or the innermost (Inradius) point of the shape
        /// sits at the sphere's radius. See <see cref="PolyhedronFit" />.
        /// </summary>
        public PolyhedronFit fit = PolyhedronFit.Circumradius;

        /// <summary>Rotates the shape about the X, Y and Z axes, in degrees.</summary>
        public double rotationX;
        public double rotationY;
        public double rotationZ;

        /// <summary>How rounded the corners of the shape are. 0 keeps them sharp, 1 smooths them fully.</summary>
        public double smoothing;

        /// <summary>Whether surface gravity follows the shape near the body. See IsInGravityZone.</summary>
        public bool surfaceGravity;

        /// <summary>Rounds the corners of the direction gravity is pulled in, 0 none, 1 all of them.</summary>
        public double gravitySmoothing = 0.1;

        /// <summary>
        /// How far past the shape's bound, as a fraction of it, the surface gravity zone reaches.
        /// </summary>
        public double gravityFadeHeight = 0.25;

        public double surfaceGravityScale = 1;

        /// <summary>Whether the camera is pointed along gravity.</summary>
        public bool alignCamera = true;

        /// <summary>
        /// Shared by every body, and locked in Warn. A line already logged is skipped. The body
        /// name is part of the line, so the same problem is still logged once for each body.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();

        /// <summary>
        /// Volatile, so a thread that reads built as true also sees the model that Build wrote
        /// before it.
        /// </summary>
        private volatile PolyhedronModel model;
        private volatile bool built;

        /// <summary>
        /// Builds once the settings are in place. GetModel covers a call that comes before this.
        /// </summary>
        public override void OnSetup()
        {
            Build();
        }

        /// <summary>
        /// Adds the shape's offset from the sphere to vertHeight, which the stock code set from
        /// the sphere just before this runs.
        ///
        /// When <see cref="fit" /> is Inradius the whole shape is scaled up, so the height above the sphere can
        /// be positive; otherwise it is never above it.
        /// </summary>
        public override void OnVertexBuildHeight(PQS.VertexBuildData data)
        {
            PolyhedronModel m = GetModel();
            if (m == null)
            {
                return;
            }

            // Worked example with Circumradius fit: MaxRadius 1.2, radius 600000, direction with u
            // = 1.0. Scale is 500000, so the offset is 500000 - 600000 = -100000. At a corner (u =
            // 1.2) the offset is 0.
            double reference = sphere.radius;
            Vector3d n = data.directionFromCenter;
            double u = m.Shape.UnitRadius(n.x, n.y, n.z, m.GeometryExponent);
            data.vertHeight += u * Scale(m, reference) - reference;
        }

        public override double GetVertexMaxHeight()
        {
            PolyhedronModel m = GetModel();
            if (m == null || sphere == null)
            {
                return 0;
            }
            double reference = sphere.radius;
            // With Circumradius the farthest point lands exactly on the radius, so this is 0. Only
            // Inradius gives a positive height.
            return Math.Max(0, m.MaxRadius * Scale(m, reference) - reference);
        }

        public override double GetVertexMinHeight()
        {
            PolyhedronModel m = GetModel();
            if (m == null || sphere == null)
            {
                return 0;
            }
            double reference = sphere.radius;
            // With Inradius the nearest point lands on the radius, so this is 0. With Circumradius
            // it is negative.
            return Math.Min(0, m.MinRadius * Scale(m, reference) - reference);
        }

        private double Scale(PolyhedronModel m, double radius)
        {
            // Maps the chosen radius of the unit shape onto the sphere. For example, radius 600000
            // and MinRadius 0.8 give a scale of 750000 under Inradius.
            return fit == PolyhedronFit.Circumradius ? radius / m.MaxRadius : radius / m.MinRadius;
        }

        /// <summary>
        /// Builds the model on first use if OnSetup has not. `built` is set last, after the model.
        /// </summary>
        private PolyhedronModel GetModel()
        {
            // Build always sets built, even when it fails. So a failed build is not retried, and a
            // null model means a normal sphere.
            if (!built)
            {
                Build();
            }
            return model;
        }

        private void Build()
        {
            PolyhedronModel result = null;
            try
            {
                // A value from 0 to 1. At 0 nothing is built and no face or preset warnings are
                // given.
                double amount = Uniformity();

                IShape shape = null;
                if (amount > 0)
                {
                    shape = geometricPreset == GeometricPreset.None ? BuildPolyhedron() : BuildPreset();
                }

                if (shape != null)
                {
                    // Terrain and gravity get separate corner exponents, so gravity can be rounder
                    // than the ground.
                    double exponent = PolyhedronShape.ExponentFor(smoothing);
                    double gravityExponent = PolyhedronShape.ExponentFor(gravitySmoothing);
                    PolyhedronModel m = new PolyhedronModel(shape, exponent, gravityExponent);
                    // At exactly 1 the raw shape is used. Below 1 it is blended toward a sphere
                    // whose radius matches the fit radius, and the blend is checked again.
                    if (m.IsValid && amount < 1)
                    {
                        double wanted = fit == PolyhedronFit.Circumradius ? m.MaxRadius : m.MinRadius;
                        IShape blended = new BlendedShape(shape, amount, wanted, m.MaxRadius, m.MinRadius, m.Bound);

                        m = new PolyhedronModel(blended, exponent, gravityExponent);
                    }
                    if (m.IsValid)
                    {
                        result = m;
                    }
                    else
                    {
                        // Runs whenever the model is invalid, including when the blend was
                        // rejected.
                        Warn("the shape could not be built from these settings. Using a normal sphere.");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while building falls back to a normal sphere instead of failing
                // the whole body.
                Warn("building the shape failed, using a normal sphere: " + e.Message);
            }

            // The model must be stored before built. In the other order, another thread could see
            // built as true and read a stale model.
            model = result;
            built = true;
        }

        private double Uniformity()
        {
            double u = uniformity;
            // Both NaN and either infinity give the full shape, not 0.
            if (double.IsNaN(u) || double.IsInfinity(u))
            {
                Warn("uniformity is not a number, using " + MaxUniformity);
                u = MaxUniformity;
            }
            if (u < 0)
            {
                Warn("uniformity = " + u + " is below 0, using 0 (no shape)");
                u = 0;
            }
            if (u > MaxUniformity)
            {
                Warn("uniformity = " + u + " is above " + MaxUniformity + ", using " + MaxUniformity);
                u = MaxUniformity;
            }
            // Worked example: uniformity 2.5 returns 0.5.
            return u / MaxUniformity;
        }

        private IShape BuildPolyhedron()
        {
            // 0 is the default and means no shape, so it gives no warning.
            if (faces == 0)
            {
                return null;
            }
            if (faces < 4)
            {
                Warn("faces = " + faces + " cannot form a closed polyhedron (minimum is " + 4 + "). Using a normal sphere.");
                return null;
            }
            if (faces > 30)
            {
                Warn("faces = " + faces + " is above the limit of " + 30 + ". Ignoring it and using a normal sphere.");
                return null;
            }

            // Some combinations of faces and layout inside 4..30 still give null.
            PolyhedronShape shape = PolyhedronShape.Create(faces, layout, rotationX, rotationY, rotationZ);
            if (shape == null)
            {
                Warn("faces = " + faces + " with layout " + layout + " does not form a closed polyhedron. Using a normal sphere.");
            }
            return shape;
        }

        private IShape BuildPreset()
        {
            // Preset wins over Faces, which would otherwise be ignored. Make that visible.
            if (faces != 0)
            {
                Warn("GeometricPreset = " + geometricPreset + " is set, so faces = " + faces + " is ignored.");
            }

            string problem;
            // A problem can be reported while a shape is still returned, and that shape is then
            // used.
            IShape shape = PresetFactory.Create(geometricPreset, cylinder, hemisphere, macaroni, rotationX, rotationY, rotationZ, out problem);
            if (problem != null)
            {
                Warn(geometricPreset + ": " + problem);
            }
            if (shape == null)
            {
                Warn("GeometricPreset = " + geometricPreset + " is not a shape this version can build. Using a normal sphere.");
            }
            return shape;
        }

        internal bool HasShape
        {
            // Reading this builds the model if it has not been built yet.
            get { return GetModel() != null; }
        }

        /// <summary>
        /// Whether a point lies within the fade height above the shape's bound, where surface
        /// gravity applies.
        /// </summary>
        internal bool IsInGravityZone(Vector3d worldPos, CelestialBody body)
        {
            if (!surfaceGravity || body == null || sphere == null)
            {
                return false;
            }
            PolyhedronModel m = GetModel();
            if (m == null)
            {
                return false;
            }

            double dx = worldPos.x - body.position.x;
            double dy = worldPos.y - body.position.y;
            double dz = worldPos.z - body.position.z;
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);

            // The zone always reaches at least a little past the bound, even when
            // gravityFadeHeight is 0 or negative.
            double height = Math.Max(gravityFadeHeight, 0.001);
            // Worked example: fade 0.25, radius 600000, MaxRadius 1.2, Bound 1.2, Circumradius
            // fit. The zone ends at 1.25 × 500000 × 1.2 = 750000 from the center.
            return distance < (1 + height) * Scale(m, sphere.radius) * m.Bound;
        }

        private void Warn(string message)
        {
            // sphere may still be null when a warning comes before setup.
            string who = sphere != null ? sphere.name : "unknown body";
            string line = "[PolyhedronPQS] " + who + ": " + message;
            lock (warned)
            {
                if (!warned.Add(line))
                {
                    return;
                }
            }
            // Logged outside the lock, so the lock is held only for the set.
            Debug.LogWarning(line);
        }
    }
}
