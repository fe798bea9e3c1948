/*
 * A terrain mod that raises or lowers each vertex so the body takes the shape of a polyhedron or a
 * preset solid, optionally blended toward its sphere. The shape is built lazily into a
 * PolyhedronModel on setup, or on the first call after Invalidate. Height queries then scale its
 * unit radii to the body radius according to the chosen fit. The same model drives the
 * gravity-zone test and the gravity vector. Any build failure leaves a plain sphere, with each
 * warning logged once per body and message.
 */
using System.Collections.Generic;

namespace PolyhedronPQS
{
    public enum PolyhedronFit
    {
        Circumradius,
        Inradius
    }

    public enum GeometricPreset
    {
        None,
        Cylinder,
        Hemisphere,
        Macaroni,
        Ellipsoid,
    }

    public class PQSMod_VertexHeightPolyhedron : PQSMod
    {
        public GeometricPreset geometricPreset = GeometricPreset.None;
        public CylinderSettings cylinder = new CylinderSettings();
        public HemisphereSettings hemisphere = new HemisphereSettings();
        public MacaroniSettings macaroni = new MacaroniSettings();
        public EllipsoidSettings ellipsoid = new EllipsoidSettings();

        /// <summary>
        /// The raw text of every block, one per line as "kind|name|value".
        /// </summary>
        [UnityEngine.SerializeField]
        public string presetText = "";

        public const double MaxUniformity = 5.0;

        public int faces;
        public double uniformity = MaxUniformity;

        public PolyhedronLayout layout;
        public PolyhedronFit fit = PolyhedronFit.Circumradius;

        public double rotationX;
        public double rotationY;
        public double rotationZ;

        public double smoothing;
        public double gravitySmoothing = 0.1;

        public double gravityFadeHeight = 0.25;
        public double surfaceGravityScale = 1.0;
        public bool surfaceGravity = false;

        public bool alignCamera = true;

        /// <summary>
        /// Written by Build and cleared by Invalidate; null means the body stays a sphere.
        /// </summary>
        private volatile PolyhedronModel model;
        private volatile bool built;

        private static readonly HashSet<string> warned = new HashSet<string>();

        /// <summary>
        /// Drops the cached model so the next query rebuilds it from the current settings.
        /// </summary>
        public void Invalidate()
        {
            built = false;
            model = null;
        }

        /// <summary>
        /// Fills the preset blocks from <see cref="presetText"/>. Runs on every build.
        /// </summary>
        private void ReapplyPresetText()
        {
            if (string.IsNullOrEmpty(presetText))
                return;

            string[] lines = presetText.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Splits into at most three parts so the value may itself contain '|'. Lines with
                // fewer parts and unknown kinds are ignored, and a null settings block is created
                // before it is filled.
                string[] parts = lines[i].Split(new[] { '|' }, 3);
                if (parts.Length != 3)
                    continue;

                IPresetSettings settings = null;
                switch (parts[0])
                {
                    case "ellipsoid": settings = ellipsoid ?? (ellipsoid = new EllipsoidSettings()); break;
                    case "cylinder": settings = cylinder ?? (cylinder = new CylinderSettings()); break;
                    case "hemisphere": settings = hemisphere ?? (hemisphere = new HemisphereSettings()); break;
                    case "macaroni": settings = macaroni ?? (macaroni = new MacaroniSettings()); break;
                }

                if (settings != null)
                    PresetText.Apply(settings, parts[1], parts[2]);
            }
        }

        public override void OnSetup()
        {
            Build();
        }

        public override void OnVertexBuildHeight(PQS.VertexBuildData data)
        {
            PolyhedronModel m = GetModel();
            if (m == null)
                return;

            double radius = sphere.radius;
            Vector3d d = data.directionFromCenter;

            double unitRadius = m.Shape.UnitRadius(d.x, d.y, d.z, m.GeometryExponent);
            // Adds the shape's offset from the sphere. With radius 1000 and a sharp cube under
            // circumradius fit, the scale is 1000/√3 ≈ 577, so a face centre drops 423 while a
            // corner stays at 1000.
            data.vertHeight += unitRadius * Scale(m, radius) - radius;
        }

        public override double GetVertexMaxHeight()
        {
            PolyhedronModel m = GetModel();
            if (m == null || sphere == null)
                return 0.0;

            double radius = sphere.radius;
            // Clamped so the maximum height is never negative and the minimum never positive, even
            // when the whole shape lies inside or outside the sphere.
            return System.Math.Max(0.0, m.MaxRadius * Scale(m, radius) - radius);
        }

        public override double GetVertexMinHeight()
        {
            PolyhedronModel m = GetModel();
            if (m == null || sphere == null)
                return 0.0;

            double radius = sphere.radius;
            return System.Math.Min(0.0, m.MinRadius * Scale(m, radius) - radius);
        }

        /// <summary>
        /// Circumradius fit puts the farthest point on the sphere radius; inradius fit puts the
        /// nearest point there, so a sharp cube of radius 1000 reaches 1732 at its corners.
        /// </summary>
        private double Scale(PolyhedronModel m, double radius)
        {
            return fit == PolyhedronFit.Inradius
                ? radius / m.MinRadius
                : radius / m.MaxRadius;
        }

        private PolyhedronModel GetModel()
        {
            if (!built)
                Build();

            return model;
        }

        /// <summary>
        /// Rebuilds the model. Preset text is applied first, then uniformity picks the blend, where
        /// 0 means no shape. A blend below 1 wraps the shape in a BlendedShape and rebuilds the
        /// model so its extremes describe the blended surface. Exceptions become a warning and a
        /// null model.
        /// </summary>
        private void Build()
        {
            PolyhedronModel result = null;

            try
            {
                ReapplyPresetText();
                double blend = Uniformity();

                IShape shape = blend > 0.0
                    ? (geometricPreset == GeometricPreset.None ? BuildPolyhedron() : BuildPreset())
                    : null;

                if (shape == null)
                {
                    UnityEngine.Debug.Log("[PolyhedronPQS] " +
                        (sphere != null ? sphere.name : "unknown body") + ": no shape (preset " +
                        geometricPreset + ", faces " + faces + ", uniformity " +
                        uniformity + "), staying a sphere");
                }

                if (shape != null)
                {
                    double exponent = PolyhedronShape.ExponentFor(smoothing);
                    double gravityExponent = PolyhedronShape.ExponentFor(gravitySmoothing);

                    PolyhedronModel m = new PolyhedronModel(shape, exponent, gravityExponent);

                    // The unblended model must be valid first, because its extremes supply the
                    // blend's limit and range.
                    if (m.IsValid && blend < 1.0)
                    {
                        // The limit is the fitted radius, so the blended fit radius stays at that
                        // limit and Scale matches the unblended shape.
                        double limit = fit == PolyhedronFit.Inradius ? m.MinRadius : m.MaxRadius;

                        BlendedShape blended = new BlendedShape(shape, blend, limit,
                            m.MaxRadius, m.MinRadius, m.Bound);

                        m = new PolyhedronModel(blended, exponent, gravityExponent);
                    }

                    if (m.IsValid)
                    {
                        result = m;
                        UnityEngine.Debug.Log("[PolyhedronPQS] " +
                            (sphere != null ? sphere.name : "unknown body") + ": built " +
                            (geometricPreset != GeometricPreset.None ? geometricPreset.ToString() : faces + " faces") +
                            (geometricPreset == GeometricPreset.Ellipsoid && ellipsoid != null
                                ? " (radii " + ellipsoid.radiusX + " / " + ellipsoid.radiusY + " / " + ellipsoid.radiusZ + ", endNoise " + ellipsoid.endNoise + ")"
                                : "") +
                            ", unit radius range " + m.MinRadius.ToString("0.###") + " - " +
                            m.MaxRadius.ToString("0.###") + ", fit " + fit + ", uniformity " + uniformity);
                    }
                    else
                    {
                        Warn("the shape could not be built from these settings. " +
                            "Using a normal sphere.");
                    }
                }
            }
            catch (System.Exception e)
            {
                Warn("building the shape failed, using a normal sphere: " + e.Message);
            }

            // The model is stored before the flag is set, so a reader that sees built as true also
            // sees the model.
            model = result;
            built = true;
        }

        /// <summary>
        /// Clamps uniformity to 0 through 5, taking NaN and infinities as 5, and returns it as a
        /// fraction: 2.5 gives a blend of 0.5.
        /// </summary>
        private double Uniformity()
        {
            double value = uniformity;

            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                Warn("uniformity is not a number, using " + MaxUniformity);
                value = MaxUniformity;
            }

            if (value < 0.0)
            {
                Warn("uniformity = " + value + " is below 0, using 0 (no shape)");
                value = 0.0;
            }

            if (value > MaxUniformity)
            {
                Warn("uniformity = " + value + " is above " + MaxUniformity + ", using " + MaxUniformity);
                value = MaxUniformity;
            }

            return value / MaxUniformity;
        }

        private IShape BuildPolyhedron()
        {
            // A face count of 0 means no shape was asked for, so null is returned without a
            // warning.
            if (faces == 0)
                return null;

            if (faces < PolyhedronShape.MinFaces)
            {
                Warn("faces = " + faces + " cannot form a closed polyhedron (minimum is " +
                    PolyhedronShape.MinFaces + "). Using a normal sphere.");
                return null;
            }

            if (faces > PolyhedronShape.MaxFaces)
            {
                Warn("faces = " + faces + " is above the limit of " + PolyhedronShape.MaxFaces +
                    ". Ignoring it and using a normal sphere.");
                return null;
            }

            PolyhedronShape shape = PolyhedronShape.Create(faces, layout, rotationX, rotationY, rotationZ);

            if (shape == null)
            {
                Warn("faces = " + faces + " with layout " + layout +
                    " does not form a closed polyhedron. Using a normal sphere.");
            }

            return shape;
        }

        private IShape BuildPreset()
        {
            if (faces != 0)
            {
                Warn("GeometricPreset = " + geometricPreset + " is set, so faces = " + faces +
                    " is ignored.");
            }

            // A problem may be reported even when a shape is still returned, so the two are
            // checked separately.
            string problem;
            IShape shape = PresetFactory.Create(geometricPreset, cylinder, hemisphere, macaroni, ellipsoid,
                rotationX, rotationY, rotationZ, out problem);

            if (problem != null)
                Warn(geometricPreset + ": " + problem);

            if (shape == null)
            {
                Warn("GeometricPreset = " + geometricPreset +
                    " is not a shape this version can build. Using a normal sphere.");
            }

            return shape;
        }

        internal bool HasShape
        {
            get { return GetModel() != null; }
        }

        /// <summary>
        /// True when surface gravity is on for this body and the position lies within the fade
        /// zone above the body's bound.
        /// </summary>
        internal bool IsInGravityZone(Vector3d worldPos, CelestialBody body)
        {
            if (!surfaceGravity || body == null || sphere == null)
                return false;

            PolyhedronModel m = GetModel();
            if (m == null)
                return false;

            double dx = worldPos.x - body.position.x;
            double dy = worldPos.y - body.position.y;
            double dz = worldPos.z - body.position.z;
            double d = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);

            double fadeHeight = System.Math.Max(gravityFadeHeight, 0.001);
            // The zone is a sphere around the centre, not a band above the local surface: with a
            // scaled bound of 1000 and fade height 0.25 it ends at 1250. Fade heights below 0.001
            // are raised to 0.001.
            return d < (1.0 + fadeHeight) * Scale(m, sphere.radius) * m.Bound;
        }

        /// <summary>
        /// The gravity vector, in the world frame, near the body.
        ///
        /// What it does at each distance:
        ///  - At or below the local surface radius it points against the smoothed surface normal.
        ///  - Within the fade height above that it blends, with a smoothstep, to the pull straight
        ///    at the centre.
        ///  - Past the fade height only points inside the reference sphere get the central pull;
        ///    elsewhere false is returned.
        /// </summary>
        internal bool TryGetSurfaceGravity(Vector3d worldPos, CelestialBody body, out Vector3d result)
        {
            result = new Vector3d(0.0, 0.0, 0.0);

            if (!surfaceGravity || body == null || sphere == null)
                return false;

            PolyhedronModel m = GetModel();
            if (m == null)
                return false;

            double reference = sphere.radius;
            double s = Scale(m, reference);
            double fadeHeight = System.Math.Max(gravityFadeHeight, 0.001);

            double dx = worldPos.x - body.position.x;
            double dy = worldPos.y - body.position.y;
            double dz = worldPos.z - body.position.z;
            double d = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);

            // Within one unit of the centre the direction is undefined, so stock gravity is kept.
            if (d < 1.0)
                return false;

            // Beyond the fade zone the stock gravity is left alone.
            if (d >= (1.0 + fadeHeight) * s * m.Bound)
                return false;

            UnityEngine.Transform t = sphere.transform;

            // The direction is taken into the body's own frame, where the shape is defined, at
            // float precision, and renormalised below.
            UnityEngine.Vector3 local = t.InverseTransformDirection(
                new UnityEngine.Vector3((float)(dx / d), (float)(dy / d), (float)(dz / d)));

            double ox = local.x;
            double oy = local.y;
            double oz = local.z;
            double len = System.Math.Sqrt(ox * ox + oy * oy + oz * oz);
            if (len < 1e-6)
                return false;

            ox /= len;
            oy /= len;
            oz /= len;

            double geometryUnit = m.Shape.UnitRadius(ox, oy, oz, m.GeometryExponent);
            double flatRadius = geometryUnit * s;

            // Fractional height above the local flat surface: 0 on the surface, negative below it.
            double outwardness = d / flatRadius - 1.0;

            double surfaceWeight = 1.0;
            if (outwardness > 0.0)
            {
                double l = outwardness / fadeHeight;
                // Smoothstep from 1 on the surface to 0 at the fade height: fade 0.25 and
                // outwardness 0.125 give l = 0.5 and surfaceWeight = 0.5.
                surfaceWeight = l >= 1.0 ? 0.0 : 1.0 - l * l * (3.0 - 2.0 * l);
            }

            double gm = body.gMagnitudeAtCenter;
            // Inside the reference radius the central pull keeps its surface strength instead of
            // growing toward the centre.
            double rd = System.Math.Max(d, reference);
            double sphereMag = gm / (rd * rd);

            // Points straight at the body's centre.
            double withinX = -dx / d * sphereMag;
            double withinY = -dy / d * sphereMag;
            double withinZ = -dz / d * sphereMag;

            if (surfaceWeight <= 0.0)
            {
                // Past the fade band but outside the reference sphere, stock gravity applies.
                if (d >= reference)
                    return false;

                result = new Vector3d(withinX, withinY, withinZ);
                return true;
            }

            double nx;
            double ny;
            double nz;
            // The gravity exponent can differ from the geometry exponent, so gravity may follow a
            // smoother surface than the terrain.
            m.Shape.Normal(ox, oy, oz, m.GravityExponent, out nx, out ny, out nz);

            UnityEngine.Vector3 worldNormal = t.TransformDirection(new UnityEngine.Vector3((float)nx, (float)ny, (float)nz));

            // Surface strength is the reference sphere's surface gravity times
            // surfaceGravityScale, the same on every face.
            double surfaceMag = gm / (reference * reference) * surfaceGravityScale;

            // Below one only above the local surface, where the surface pull weakens with height.
            double distanceScale = flatRadius / System.Math.Max(d, flatRadius);

            // The surface pull falls with the square of that ratio.
            double scale = distanceScale * distanceScale;

            double surfaceX = -worldNormal.x * surfaceMag * scale;
            double surfaceY = -worldNormal.y * surfaceMag * scale;
            double surfaceZ = -worldNormal.z * surfaceMag * scale;

            if (surfaceWeight >= 1.0)
            {
                result = new Vector3d(surfaceX, surfaceY, surfaceZ);
                return true;
            }

            // Linear blend by surfaceWeight, so the pull turns gradually from the surface normal
            // toward the centre.
            result = new Vector3d(
                withinX + (surfaceX - withinX) * surfaceWeight,
                withinY + (surfaceY - withinY) * surfaceWeight,
                withinZ + (surfaceZ - withinZ) * surfaceWeight);

            return true;
        }

        /// <summary>
        /// Logs each body-and-message pair once; the lock guards the static set shared by every
        /// instance.
        /// </summary>
        private void Warn(string message)
        {
            string key = (sphere != null ? sphere.name : "unknown body") + ": " + message;

            lock (warned)
            {
                if (!warned.Add(key))
                    return;
            }

            UnityEngine.Debug.LogWarning("[PolyhedronPQS] " + key);
        }
    }
}
