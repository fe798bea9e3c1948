/*
 * Turns a polyhedron terrain node into settings on a PQSMod_VertexHeightPolyhedron. Plain values
 * pass through parser-target properties straight onto Mod. Each shape preset is read by a
 * PolyhedronPresetNode<T> subclass, which applies its values through PresetText and logs what it
 * cannot use. After parsing, PostApply walks the nested preset nodes again and applies their
 * values to the mod's own settings objects. It records every pair as text, calls Invalidate and
 * logs a summary.
 */
using System.Collections.Generic;
using Kopernicus.ConfigParser.Attributes;
using Kopernicus.ConfigParser.BuiltinTypeParsers;
using Kopernicus.ConfigParser.Enumerations;
using Kopernicus.ConfigParser.Interfaces;
using PolyhedronPQS;

namespace Kopernicus.Configuration.ModLoader
{
    /// <summary>
    /// Loader of the polyhedron PQS mod. Besides its plain values, the shape
    /// presets are read from nested nodes:
    ///
    ///     GeometricPreset = Cylinder
    ///     Cylinder
    ///     {
    ///         verticalRadius = 1.5
    ///         steps = 8
    ///     }
    ///
    /// After parsing, the preset values are kept as text on the mod and its
    /// cached shape is invalidated.
    /// </summary>
    [RequireConfigType(ConfigType.Node)]
    public class VertexHeightPolyhedron : ModLoader<PQSMod_VertexHeightPolyhedron>, IParserEventSubscriber
    {
        /// <summary>
        /// Nothing is done before parsing; the preset nodes are handled in PostApply.
        /// </summary>
        void IParserEventSubscriber.Apply(ConfigNode node)
        {
        }

        void IParserEventSubscriber.PostApply(ConfigNode node)
        {
            // Without a node or a mod there is nothing to record, and presetText and Invalidate
            // are left untouched.
            if (node is null || Mod == null)
            {
                return;
            }

            // Every preset value read from the nested nodes, as kind|name|value.
            List<string> lines = new List<string>();

            foreach (ConfigNode child in node.nodes)
            {
                // Node names match case-insensitively, so "CYLINDER" and "cylinder" both count;
                // any other child node is skipped.
                switch (child.name.ToLowerInvariant())
                {
                    case "ellipsoid":
                        // An existing settings object is kept and updated, and only a null one is
                        // replaced with defaults, so values already on it and not named in the
                        // node survive.
                        Mod.ellipsoid = Mod.ellipsoid ?? new EllipsoidSettings();
                        Fill(lines, "Ellipsoid", child, Mod.ellipsoid);
                        break;
                    case "cylinder":
                        Mod.cylinder = Mod.cylinder ?? new CylinderSettings();
                        Fill(lines, "Cylinder", child, Mod.cylinder);
                        break;
                    case "hemisphere":
                        Mod.hemisphere = Mod.hemisphere ?? new HemisphereSettings();
                        Fill(lines, "Hemisphere", child, Mod.hemisphere);
                        break;
                    case "macaroni":
                        Mod.macaroni = Mod.macaroni ?? new MacaroniSettings();
                        Fill(lines, "Macaroni", child, Mod.macaroni);
                        break;
                }
            }

            // Example: Cylinder { verticalRadius = 1.5 steps = 8 } yields
            // "cylinder|verticalRadius|1.5\ncylinder|steps|8"; with no preset nodes the text is
            // empty.
            Mod.presetText = string.Join("\n", lines);
            // Called after presetText and the settings objects are updated, so it runs with the
            // final values.
            Mod.Invalidate();

            // Dump the settings as the mod received them, so a wrong value is
            // diagnosed by reading the log.
            UnityEngine.Debug.Log("[PolyhedronPQS] parsed preset " + Mod.geometricPreset + " with " +
                                  lines.Count + " setting(s)" +
                                  (Mod.geometricPreset == GeometricPreset.Ellipsoid
                                      ? " (radii " + Mod.ellipsoid.radiusX + " / " + Mod.ellipsoid.radiusY +
                                        " / " + Mod.ellipsoid.radiusZ + ")"
                                      : ""));
        }

        /// <summary>
        /// Applies each value of one preset node and records it as a kind|name|value line, with the
        /// kind in lower case.
        /// </summary>
        private static void Fill(List<string> lines, string kind, ConfigNode node, IPresetSettings settings)
        {
            foreach (ConfigNode.Value pair in node.values)
            {
                // The problem list returned here is discarded, so nothing is logged from this
                // call.
                PresetText.Apply(settings, pair.name, pair.value);
                // The pair is recorded as written, whether or not Set understood it, and a
                // multi-pair raw value such as "90 length = 6" stays one line.
                lines.Add(kind.ToLowerInvariant() + "|" + pair.name + "|" + pair.value);
            }
        }

        /// <summary>Which bulk shape to substitute. None leaves the bare polyhedron.</summary>
        [ParserTarget("GeometricPreset")]
        [ParserTarget("geometricPreset")]
        public string Preset
        {
            // The getter reports the enum name of the current preset, so it reads back as "None"
            // after an unknown name.
            get => Mod.geometricPreset.ToString();
            set
            {
                // An unknown name is logged, and no preset is used.
                if (!PresetText.TryPreset(value, out GeometricPreset parsed))
                {
                    UnityEngine.Debug.LogWarning("[PolyhedronPQS] GeometricPreset = \"" + value +
                                                 "\" is not a shape. Use Cylinder, Hemisphere, Macaroni, Ellipsoid or None. " +
                                                 "No preset will be used.");
                }
                // TryPreset leaves parsed at None when it fails. Example: "cyl" gives None plus a
                // warning, while "CYLINDER" or "Cyl_inder" give Cylinder, because Key lower-cases
                // the text and strips underscores.
                Mod.geometricPreset = parsed;
            }
        }

        /// <summary>The cylinder's settings, as a nested Cylinder node.</summary>
        [ParserTarget("Cylinder")]
        [ParserTarget("cylinder")]
        public PolyhedronCylinderNode CylinderConfig
        {
            // Wraps the mod's current settings; if they are null, the node gets fresh defaults
            // that are not stored on Mod.
            get => new PolyhedronCylinderNode(Mod.cylinder);
            // The mod takes the node's own Settings instance rather than a copy of its values.
            set => Mod.cylinder = value.Settings;
        }

        [ParserTarget("Hemisphere")]
        [ParserTarget("hemisphere")]
        public PolyhedronHemisphereNode HemisphereConfig
        {
            get => new PolyhedronHemisphereNode(Mod.hemisphere);
            set => Mod.hemisphere = value.Settings;
        }

        [ParserTarget("Macaroni")]
        [ParserTarget("macaroni")]
        public PolyhedronMacaroniNode MacaroniConfig
        {
            get => new PolyhedronMacaroniNode(Mod.macaroni);
            set => Mod.macaroni = value.Settings;
        }

        [ParserTarget("Ellipsoid")]
        [ParserTarget("ellipsoid")]
        public PolyhedronEllipsoidNode EllipsoidConfig
        {
            get => new PolyhedronEllipsoidNode(Mod.ellipsoid);
            set => Mod.ellipsoid = value.Settings;
        }

        // A value that is not a number is logged and the current value kept.
        [ParserTarget("uniformity")]
        [ParserTarget("Uniformity")]
        public string Uniformity
        {
            // Invariant culture makes 0.5 print as "0.5" whatever the system locale.
            get => Mod.uniformity.ToString(System.Globalization.CultureInfo.InvariantCulture);
            set
            {
                double parsed = Mod.uniformity;
                // Example: "0,5" becomes 0.5, because a comma is read as the decimal point when
                // there is no dot; "0.5f" also gives 0.5; "abc" or "NaN" fails.
                if (PresetText.ToDouble("uniformity", value, ref parsed, out string problem))
                {
                    Mod.uniformity = parsed;
                }
                else
                {
                    UnityEngine.Debug.LogWarning("[PolyhedronPQS] " + problem + ", using " + PQSMod_VertexHeightPolyhedron.MaxUniformity);
                }
            }
        }

        [ParserTarget("faces")]
        public NumericParser<int> Faces
        {
            get => Mod.faces;
            set => Mod.faces = value;
        }

        [ParserTarget("layout")]
        public EnumParser<PolyhedronLayout> Layout
        {
            get => Mod.layout;
            // Only the parsed enum value is stored on the mod, not the parser object.
            set => Mod.layout = value.Value;
        }

        [ParserTarget("fit")]
        public EnumParser<PolyhedronFit> Fit
        {
            get => Mod.fit;
            set => Mod.fit = value.Value;
        }

        [ParserTarget("rotationX")]
        public NumericParser<double> RotationX
        {
            get => Mod.rotationX;
            set => Mod.rotationX = value;
        }

        [ParserTarget("rotationY")]
        public NumericParser<double> RotationY
        {
            get => Mod.rotationY;
            set => Mod.rotationY = value;
        }

        [ParserTarget("rotationZ")]
        public NumericParser<double> RotationZ
        {
            get => Mod.rotationZ;
            set => Mod.rotationZ = value;
        }

        [ParserTarget("smoothing")]
        public NumericParser<double> Smoothing
        {
            get => Mod.smoothing;
            set => Mod.smoothing = value;
        }

        [ParserTarget("surfaceGravity")]
        public NumericParser<bool> SurfaceGravity
        {
            get => Mod.surfaceGravity;
            set => Mod.surfaceGravity = value;
        }

        [ParserTarget("gravitySmoothing")]
        public NumericParser<double> GravitySmoothing
        {
            get => Mod.gravitySmoothing;
            set => Mod.gravitySmoothing = value;
        }

        [ParserTarget("gravityFadeHeight")]
        public NumericParser<double> GravityFadeHeight
        {
            get => Mod.gravityFadeHeight;
            set => Mod.gravityFadeHeight = value;
        }

        [ParserTarget("surfaceGravityScale")]
        public NumericParser<double> SurfaceGravityScale
        {
            get => Mod.surfaceGravityScale;
            set => Mod.surfaceGravityScale = value;
        }

        [ParserTarget("alignCamera")]
        public NumericParser<bool> AlignCamera
        {
            get => Mod.alignCamera;
            set => Mod.alignCamera = value;
        }
    }

    /// <summary>
    /// Base of the nested preset nodes: each holds one shape's settings and
    /// applies the node's values to them by name. Values the settings do not
    /// understand are logged with the node's name.
    /// </summary>
    [RequireConfigType(ConfigType.Node)]
    public abstract class PolyhedronPresetNode<T> : IParserEventSubscriber where T : class, IPresetSettings, new()
    {
        /// <summary>The settings the node's values are applied to.</summary>
        public readonly T Settings;

        /// <summary>
        /// Used only as the label that prefixes this node's warnings.
        /// </summary>
        protected abstract string NodeName { get; }

        protected PolyhedronPresetNode()
        {
            // Starts from T's own defaults when the parser builds the node without existing
            // settings.
            Settings = new T();
        }

        protected PolyhedronPresetNode(T settings)
        {
            // A null argument gets fresh defaults, so Settings is never null.
            Settings = settings ?? new T();
        }

        /// <summary>
        /// Each value is applied as it comes, so a name given twice ends with its last value.
        /// </summary>
        public void Apply(ConfigNode node)
        {
            if (node is null)
            {
                return;
            }
            foreach (ConfigNode.Value pair in node.values)
            {
                // One value may carry several pairs, and each problem becomes a separate warning.
                // Example: steps = 2.5 in a Cylinder node logs: Cylinder { }: steps = "2.5" is not
                // a whole number.
                foreach (string problem in PresetText.Apply(Settings, pair.name, pair.value))
                {
                    UnityEngine.Debug.LogWarning("[PolyhedronPQS] " + NodeName + " { }: " + problem);
                }
            }
        }

        /// <summary>
        /// Nothing to do after the values are applied; Settings is already filled.
        /// </summary>
        public void PostApply(ConfigNode node)
        {
        }
    }

    [RequireConfigType(ConfigType.Node)]
    public class PolyhedronCylinderNode : PolyhedronPresetNode<CylinderSettings>
    {
        public PolyhedronCylinderNode()
        {
        }

        public PolyhedronCylinderNode(CylinderSettings settings) : base(settings)
        {
        }

        /// <summary>
        /// This label and the kind written by Fill both spell the shape's name in the same case.
        /// </summary>
        protected override string NodeName => "Cylinder";
    }

    [RequireConfigType(ConfigType.Node)]
    public class PolyhedronHemisphereNode : PolyhedronPresetNode<HemisphereSettings>
    {
        public PolyhedronHemisphereNode()
        {
        }

        public PolyhedronHemisphereNode(HemisphereSettings settings) : base(settings)
        {
        }

        protected override string NodeName => "Hemisphere";
    }

    [RequireConfigType(ConfigType.Node)]
    public class PolyhedronMacaroniNode : PolyhedronPresetNode<MacaroniSettings>
    {
        public PolyhedronMacaroniNode()
        {
        }

        public PolyhedronMacaroniNode(MacaroniSettings settings) : base(settings)
        {
        }

        protected override string NodeName => "Macaroni";
    }

    [RequireConfigType(ConfigType.Node)]
    public class PolyhedronEllipsoidNode : PolyhedronPresetNode<EllipsoidSettings>
    {
        public PolyhedronEllipsoidNode()
        {
        }

        public PolyhedronEllipsoidNode(EllipsoidSettings settings) : base(settings)
        {
        }

        /// <summary>
        /// The constructor that takes settings lets the loader's getter wrap the mod's existing
        /// ellipsoid settings without copying them.
        /// </summary>
        protected override string NodeName => "Ellipsoid";
    }
}
