/*
 * Maps a VertexHeightPolyhedron config node onto a PQSMod_VertexHeightPolyhedron, with each
 * property forwarding a parsed value to a field of Mod. The preset name and uniformity arrive as
 * text and go through PresetText, so bad values log a warning instead of failing the load. The
 * Cylinder, Hemisphere and Macaroni subnodes are read by PolyhedronPresetNode subclasses, which
 * apply each key of their node to a settings object through PresetText.Apply. Assigning a finished
 * node copies those numbers into the mod's own fields. The mod reads all of these only when it
 * builds its shape, in OnSetup or on first use, so they must be set before that build.
 */
using System;
using System.Globalization;
using Kopernicus.ConfigParser;
using Kopernicus.ConfigParser.Attributes;
using Kopernicus.ConfigParser.BuiltinTypeParsers;
using Kopernicus.ConfigParser.Enumerations;
using Kopernicus.ConfigParser.Interfaces;
using Kopernicus.Configuration.ModLoader;
using PolyhedronPQS;
using UnityEngine;

namespace Kopernicus.Configuration.ModLoader
{
    [RequireConfigType(ConfigType.Node)]
    public class VertexHeightPolyhedron : ModLoader<PolyhedronPQS.PQSMod_VertexHeightPolyhedron>
    {
        // Easy preset, none by default. The three named shapes take their numbers from the
        // settings nodes below; this overrides Faces and Layout when one is chosen.
        [ParserTarget("GeometricPreset")]
        [ParserTarget("geometricPreset")]
        public string Preset
        {
            get { return Mod.geometricPreset.ToString(); }
            set
            {
                GeometricPreset preset;
                // The warning does not stop the assignment below: whatever TryPreset left in
                // preset is stored either way, and any preset other than None makes the mod ignore
                // faces and layout.
                if (!PresetText.TryPreset(value, out preset))
                {
                    Debug.LogWarning("[PolyhedronPQS] GeometricPreset = \"" + value + "\" is not a shape. Use Cylinder, Hemisphere, Macaroni or None. No preset will be used.");
                }
                Mod.geometricPreset = preset;
            }
        }

        // Settings nodes of the easy presets.
        [ParserTarget("Cylinder")]
        [ParserTarget("cylinder")]
        public PolyhedronCylinderNode CylinderConfig
        {
            // Wraps a fresh copy made by the mod's cylinder getter, so editing this node's
            // Settings does not change the mod until it is assigned back.
            get { return new PolyhedronCylinderNode(Mod.cylinder); }
            // The mod's setter copies verticalRadius and steps into its own fields rather than
            // keeping this object.
            set { Mod.cylinder = value.Settings; }
        }
        [ParserTarget("Hemisphere")]
        [ParserTarget("hemisphere")]
        public PolyhedronHemisphereNode HemisphereConfig
        {
            get { return new PolyhedronHemisphereNode(Mod.hemisphere); }
            set { Mod.hemisphere = value.Settings; }
        }
        [ParserTarget("Macaroni")]
        [ParserTarget("macaroni")]
        public PolyhedronMacaroniNode MacaroniConfig
        {
            get { return new PolyhedronMacaroniNode(Mod.macaroni); }
            set { Mod.macaroni = value.Settings; }
        }

        // How much of the shape to use, from 0 (none) to 5 (all of it).
        [ParserTarget("uniformity")]
        [ParserTarget("Uniformity")]
        public string Uniformity
        {
            // Invariant culture writes the decimal separator as a dot whatever the machine's
            // locale.
            get { return Mod.uniformity.ToString(CultureInfo.InvariantCulture); }
            set
            {
                // Starts from the current value, so a failed parse leaves Mod.uniformity as it was
                // and the problem is only logged.
                double amount = Mod.uniformity;
                string problem;
                if (PresetText.ToDouble("uniformity", value, ref amount, out problem))
                {
                    // Range is not checked here. The mod clamps to 0..5 and divides by 5 when it
                    // builds, so 2.5 becomes 0.5, and being below 1 it blends the shape toward the
                    // sphere.
                    Mod.uniformity = amount;
                }
                else
                {
                    Debug.LogWarning("[PolyhedronPQS] " + problem + ", using " + PolyhedronPQS.PQSMod_VertexHeightPolyhedron.MaxUniformity);
                }
            }
        }

        /// <summary>
        /// The mod uses this only when the preset is None: 0 keeps a normal sphere, and below 4 or
        /// above 30 is warned about and also gives a sphere.
        /// </summary>
        [ParserTarget("faces")]
        public NumericParser<Int32> Faces
        {
            get { return Mod.faces; }
            set { Mod.faces = value; }
        }

        [ParserTarget("layout")]
        public EnumParser<PolyhedronPQS.PolyhedronLayout> Layout
        {
            get { return Mod.layout; }
            set { Mod.layout = value; }
        }

        /// <summary>
        /// With Circumradius the shape is scaled so its largest radius meets the sphere radius, and
        /// with Inradius so its smallest does. For a sphere radius of 600 and a largest unit radius
        /// of 1.2, Circumradius gives a scale of 500.
        /// </summary>
        [ParserTarget("fit")]
        public EnumParser<PolyhedronPQS.PolyhedronFit> Fit
        {
            get { return Mod.fit; }
            set { Mod.fit = value; }
        }

        // Degrees, about each axis.
        [ParserTarget("rotationX")]
        public NumericParser<Double> RotationX
        {
            // Together with Y and Z this is passed to both the polyhedron builder and the preset
            // builder.
            get { return Mod.rotationX; }
            set { Mod.rotationX = value; }
        }
        [ParserTarget("rotationY")]
        public NumericParser<Double> RotationY
        {
            get { return Mod.rotationY; }
            set { Mod.rotationY = value; }
        }
        [ParserTarget("rotationZ")]
        public NumericParser<Double> RotationZ
        {
            get { return Mod.rotationZ; }
            set { Mod.rotationZ = value; }
        }

        [ParserTarget("smoothing")]
        public NumericParser<Double> Smoothing
        {
            // The mod turns this into the shape's corner exponent through
            // PolyhedronShape.ExponentFor.
            get { return Mod.smoothing; }
            set { Mod.smoothing = value; }
        }

        // Surface gravity. See PQSMod_VertexHeightPolyhedron.
        [ParserTarget("surfaceGravity")]
        public NumericParser<Boolean> SurfaceGravity
        {
            // When false, IsInGravityZone returns false for every point.
            get { return Mod.surfaceGravity; }
            set { Mod.surfaceGravity = value; }
        }
        // Rounds the corners of the direction gravity is pulled in, 0 rounds none and 1 rounds
        // them fully.
        [ParserTarget("gravitySmoothing")]
        public NumericParser<Double> GravitySmoothing
        {
            get { return Mod.gravitySmoothing; }
            set { Mod.gravitySmoothing = value; }
        }
        // How far past the shape's bound, as a fraction of it, the surface gravity zone reaches.
        [ParserTarget("gravityFadeHeight")]
        public NumericParser<Double> GravityFadeHeight
        {
            // Values below 0.001 are raised to it when the zone is tested. With 0.25, a scale of
            // 500 and a bound of 1.2, the zone reaches 1.25 × 500 × 1.2 = 750 from the body's
            // center.
            get { return Mod.gravityFadeHeight; }
            set { Mod.gravityFadeHeight = value; }
        }
        [ParserTarget("surfaceGravityScale")]
        public NumericParser<Double> SurfaceGravityScale
        {
            get { return Mod.surfaceGravityScale; }
            set { Mod.surfaceGravityScale = value; }
        }

        [ParserTarget("alignCamera")]
        public NumericParser<Boolean> AlignCamera
        {
            get { return Mod.alignCamera; }
            set { Mod.alignCamera = value; }
        }
    }

    // Reads each value in Cylinder { }, Hemisphere { } or Macaroni { } through
    // PolyhedronPQS.PresetText.Apply and logs every problem it returns.
    [RequireConfigType(ConfigType.Node)]
    public abstract class PolyhedronPresetNode<T> : IParserEventSubscriber where T : class, PolyhedronPQS.IPresetSettings, new()
    {
        /// <summary>
        /// Filled in place by Apply, then handed to the mod by the loader's setter for this node.
        /// </summary>
        public readonly T Settings;

        protected PolyhedronPresetNode()
        {
            // Starts from the defaults of T.
            Settings = new T();
        }

        protected PolyhedronPresetNode(T settings)
        {
            // A null argument falls back to defaults, so Settings is never null.
            Settings = settings ?? new T();
        }

        /// <summary>
        /// Used only to label warnings.
        /// </summary>
        protected abstract string NodeName { get; }

        public void Apply(ConfigNode node)
        {
            // A missing node leaves Settings as it was.
            if (node == null)
            {
                return;
            }
            // Each value is applied in the node's order, and problems with one key do not stop the
            // rest from being applied.
            foreach (ConfigNode.Value n in node.values)
            {
                foreach (string problem in PresetText.Apply(Settings, n.name, n.value))
                {
                    Debug.LogWarning("[PolyhedronPQS] " + NodeName + " { }: " + problem);
                }
            }
        }

        /// <summary>
        /// Nothing is left to do here, because Apply has already filled Settings.
        /// </summary>
        public void PostApply(ConfigNode node)
        {
        }
    }

    [RequireConfigType(ConfigType.Node)]
    public class PolyhedronCylinderNode : PolyhedronPresetNode<PolyhedronPQS.CylinderSettings>
    {
        public PolyhedronCylinderNode()
        {
        }

        /// <summary>
        /// The loader's getter uses this to wrap the mod's current numbers.
        /// </summary>
        public PolyhedronCylinderNode(PolyhedronPQS.CylinderSettings settings) : base(settings)
        {
        }

        protected override string NodeName
        {
            get { return "Cylinder"; }
        }
    }

    [RequireConfigType(ConfigType.Node)]
    public class PolyhedronHemisphereNode : PolyhedronPresetNode<PolyhedronPQS.HemisphereSettings>
    {
        public PolyhedronHemisphereNode()
        {
        }

        public PolyhedronHemisphereNode(PolyhedronPQS.HemisphereSettings settings) : base(settings)
        {
        }

        protected override string NodeName
        {
            get { return "Hemisphere"; }
        }
    }

    [RequireConfigType(ConfigType.Node)]
    public class PolyhedronMacaroniNode : PolyhedronPresetNode<PolyhedronPQS.MacaroniSettings>
    {
        public PolyhedronMacaroniNode()
        {
        }

        public PolyhedronMacaroniNode(PolyhedronPQS.MacaroniSettings settings) : base(settings)
        {
        }

        protected override string NodeName
        {
            get { return "Macaroni"; }
        }
    }
}
