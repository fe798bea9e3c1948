/*
 * The rules that the presets rest on: reading setting text, reading preset names, the factory's
 * limits, and the preset text that the mod applies again on every rebuild.
 */
using System;
using System.Collections.Generic;
using PolyhedronPQS.Example;
using Xunit;

namespace PolyhedronPQS.Tests
{
    /// <summary>
    /// Calls PresetText and PresetFactory directly on settings objects, then checks through a body
    /// that Invalidate rebuilds the shape from the stored preset text.
    /// </summary>
    public class PresetRuleTests
    {
        [Fact]
        public void SettingTextTakesPairsAfterTheValueCommasSuffixesAndComments()
        {
            MacaroniSettings settings = new MacaroniSettings();

            // The first token is the value for the named key. The pairs after it may be split by
            // commas or semicolons, yes reads as true, and a trailing brace is skipped. An empty
            // list means no problems.
            Assert.Empty(PresetText.Apply(settings, "angle", "45 length = 7, steps = 8; roundEnds=yes }"));
            // The key matches despite its underscore, 1,5f reads as 1.5, and text after // is a
            // comment, so length stays 7.
            Assert.Empty(PresetText.Apply(settings, "vertical_Radius", "1,5f // length = 9"));

            Assert.Equal(45.0, settings.angle);
            Assert.Equal(7.0, settings.length);
            Assert.Equal(8, settings.steps);
            Assert.True(settings.roundEnds);
            Assert.Equal(1.5, settings.verticalRadius);
        }

        [Fact]
        public void SettingTextReportsWhatItCannotUseAndKeepsTheRest()
        {
            MacaroniSettings settings = new MacaroniSettings();

            // Problems are reported in the order of the calls, while the rest of each text still
            // applies. Angle 30 and length 5 take effect, but steps, roundEnds and the NaN length
            // keep their earlier values.
            List<string> problems = PresetText.Apply(settings, "angle", "30 stray length = 5 steps = 8.5");
            problems.AddRange(PresetText.Apply(settings, "wobble", "3"));
            problems.AddRange(PresetText.Apply(settings, "roundEnds", "maybe"));
            problems.AddRange(PresetText.Apply(settings, "length", "NaN"));

            Assert.Equal(30.0, settings.angle);
            Assert.Equal(5.0, settings.length);
            Assert.Equal(0, settings.steps);
            Assert.False(settings.roundEnds);
            Assert.Collection(problems,
                p => Assert.Contains("\"stray\"", p),
                p => Assert.Contains("steps = \"8.5\" is not a whole number", p),
                p => Assert.Contains("\"wobble\" is not a setting", p),
                p => Assert.Contains("is not true or false", p),
                p => Assert.Contains("length = \"NaN\" is not a number", p));
        }

        [Fact]
        public void PresetNamesIgnoreCaseAndEmptyNoneOrOffMeanNoPreset()
        {
            GeometricPreset preset;

            // Names are trimmed and read without regard to case or underscores. Empty, None and
            // off all mean no preset, an unknown name returns false with None, and null returns
            // false.
            Assert.True(PresetText.TryPreset(" Hemi_Sphere ", out preset));
            Assert.Equal(GeometricPreset.Hemisphere, preset);
            foreach (string none in new[] { "", "None", "off" })
            {
                Assert.True(PresetText.TryPreset(none, out preset));
                Assert.Equal(GeometricPreset.None, preset);
            }
            Assert.False(PresetText.TryPreset("Torus", out preset));
            Assert.Equal(GeometricPreset.None, preset);
            Assert.False(PresetText.TryPreset(null, out preset));
        }

        [Fact]
        public void FactoryClampsOutOfRangeValuesWithANote()
        {
            // A verticalRadius of 100 is capped at 50, and steps 2 falls back to round, which
            // shows as a radius of 1 on a diagonal. A radiusX of NaN becomes 1, and a radiusY of 0
            // is raised to 0.02.
            CylinderSettings cylinder = new CylinderSettings { verticalRadius = 100.0, steps = 2 };
            EllipsoidSettings ellipsoid = new EllipsoidSettings { radiusX = double.NaN, radiusY = 0.0 };
            string cylinderNotes;
            string ellipsoidNotes;

            IShape tall = PresetFactory.Create(GeometricPreset.Cylinder, cylinder, null, null, null, 0, 0, 0, out cylinderNotes);
            IShape flat = PresetFactory.Create(GeometricPreset.Ellipsoid, null, null, null, ellipsoid, 0, 0, 0, out ellipsoidNotes);

            Assert.Equal(50.0, tall.UnitRadius(0, 1, 0, 0), 9);
            Assert.Equal(1.0, tall.UnitRadius(Math.Sqrt(0.5), 0, Math.Sqrt(0.5), 0), 9);
            Assert.Equal("Cylinder.verticalRadius = 100 is above the maximum of 50, using 50; " +
                "Cylinder.steps = 2 cannot make a closed shape (use 0 for round, or 3 to 64). Using round", cylinderNotes);
            Assert.Equal(1.0, flat.UnitRadius(1, 0, 0, 0), 9);
            Assert.Equal(0.02, flat.UnitRadius(0, 1, 0, 0), 9);
            Assert.Contains("Ellipsoid.radiusX is not a number, using 1", ellipsoidNotes);
        }

        [Fact]
        public void FactoryBendsAMacaroniNoFurtherThanItStaysVisible()
        {
            string tooFar;
            string inRange;
            // The limit for a tube of length 6 is computed once. Asking for 170 gives a note and
            // the same shape as asking for exactly the limit, which gives no note.
            double limit = MacaroniShape.MaxAngle(6.0, 1.0);

            IShape reduced = PresetFactory.Create(GeometricPreset.Macaroni, null, null,
                new MacaroniSettings { angle = 170.0 }, null, 0, 0, 0, out tooFar);
            IShape atLimit = PresetFactory.Create(GeometricPreset.Macaroni, null, null,
                new MacaroniSettings { angle = limit }, null, 0, 0, 0, out inRange);

            Assert.InRange(limit, 90.0, 170.0);
            Assert.Contains("Macaroni.angle = 170 bends a tube of length 6 too far", tooFar);
            Assert.Null(inRange);
            Assert.Equal(atLimit.UnitRadius(1, 0, 0, 0), reduced.UnitRadius(1, 0, 0, 0), 9);
            Assert.Equal(atLimit.UnitRadius(0, 0.3, 1, 0), reduced.UnitRadius(0, 0.3, 1, 0), 9);
        }

        [Fact]
        public void PresetTextIsAppliedAgainWhenTheShapeIsRebuilt()
        {
            HostBody body = Game.Body("rebuilt", "GeometricPreset = Cylinder", "Cylinder", "{", "verticalRadius = 2", "}");
            double top = Game.Offset(body, 0, 1, 0);

            // Clearing the cylinder settings and appending lines with no known kind before
            // Invalidate shows that the rebuild reads presetText again. The top stays at R(2/√5 −
            // 1), from the corner √(1 + 2²), and verticalRadius comes back as 2.
            body.Mod.cylinder = null;
            body.Mod.presetText += "\nno kind here\ntorus|radius|3";
            body.Mod.Invalidate();

            Assert.Equal(Game.Radius * (2.0 / Math.Sqrt(5.0) - 1.0), top, 1.0);
            Assert.Equal(top, Game.Offset(body, 0, 1, 0));
            Assert.Equal(2.0, body.Mod.cylinder.verticalRadius);
        }

        [Fact]
        public void APresetIgnoresTheFaceCountWithAWarning()
        {
            // The Ellipsoid preset wins over faces = 6, so +X shows no cube-face offset, and the
            // conflict is logged exactly once.
            HostBody body = Game.Body("preset over faces", "GeometricPreset = Ellipsoid", "faces = 6");

            Assert.Equal(0.0, Game.Offset(body, 1, 0, 0), 1.0);
            Assert.Single(Game.Logged("preset over faces: GeometricPreset = Ellipsoid is set, so faces = 6 is ignored."));
        }
    }
}
