/*
 * Runs every job of the mod for each Body node of a Kopernicus-style config file: terrain heights,
 * surface gravity, camera alignment, terrain visibility and orbit-drift handling, printing what
 * the mod gives.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace PolyhedronPQS.Example
{
    public static class Program
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static int Main(string[] args)
        {
            // Any argument count but one prints the usage and exits with code 2, before any file
            // is read.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- <bodies.cfg>");
                return 2;
            }

            // Only direct children of the parsed root are checked for the name "Body", so a Body
            // node nested inside another node is skipped.
            ConfigNode root = ConfigNode.Parse(File.ReadAllText(args[0]));
            bool menuStarted = false;
            foreach (ConfigNode bodyNode in root.nodes)
            {
                if (bodyNode.name != "Body")
                {
                    continue;
                }
                // The main-menu addons start once, just before the first Body node, so a file
                // without a Body node starts none.
                if (!menuStarted)
                {
                    Host.StartAddons(KSPAddon.Startup.MainMenu);
                    menuStarted = true;
                }
                RunBody(bodyNode);
            }
            return 0;
        }

        private static void RunBody(ConfigNode bodyNode)
        {
            // A missing Properties node makes Number fall back to 600000 m and 1 g, and a missing
            // PQS, Mods or VertexHeightPolyhedron node gives a null polyhedron, which MakeBody
            // takes as a body without the mod.
            string name = Value(bodyNode, "name") ?? "unnamed";
            ConfigNode properties = Node(bodyNode, "Properties");
            double radius = Number(properties, "radius", 600000.0);
            double geeASL = Number(properties, "geeASL", 1.0);
            ConfigNode polyhedron = Node(Node(Node(bodyNode, "PQS"), "Mods"), "VertexHeightPolyhedron");

            Console.WriteLine();
            Console.WriteLine("== " + name + ": radius " + F(radius) + " m, geeASL " + F(geeASL));
            HostBody made = Host.MakeBody(name, radius, geeASL, polyhedron);
            FlightGlobals.currentMainBody = made.Body;

            // Terrain along the axes and the cube diagonals.
            Vector3d[] directions = new Vector3d[14];
            double[] offsets = new double[14];
            // The factor 1/√3 makes each diagonal unit length, about (0.5774, 0.5774, 0.5774).
            double d = 1.0 / Math.Sqrt(3.0);
            // i/2 picks the axis and i%2 the sign, giving in turn +X, −X, +Y, −Y, +Z, −Z; i = 3
            // gives (0, −1, 0).
            for (int i = 0; i < 6; i++)
            {
                double sign = i % 2 == 0 ? 1.0 : -1.0;
                directions[i] = new Vector3d(i / 2 == 0 ? sign : 0.0, i / 2 == 1 ? sign : 0.0, i / 2 == 2 ? sign : 0.0);
            }
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i flip x, y and z, so i = 0 gives (+d, +d, +d) and i = 5
                // gives (−d, +d, −d).
                directions[6 + i] = new Vector3d((i & 1) == 0 ? d : -d, (i & 2) == 0 ? d : -d, (i & 4) == 0 ? d : -d);
            }
            Console.WriteLine("terrain offset from the radius (m):");
            for (int i = 0; i < directions.Length; i++)
            {
                offsets[i] = Host.Offset(made, directions[i]);
                Console.WriteLine("  " + V(directions[i]) + "  " + F(offsets[i]));
            }
            if (made.Mod != null)
            {
                Console.WriteLine("max height " + F(made.Mod.GetVertexMaxHeight()) + " m, min height " +
                    F(made.Mod.GetVertexMinHeight()) + " m");
            }

            // Each body gets its own holder, so flight addons marked once start only for the first
            // body.
            GameObject flight = Host.StartAddons(KSPAddon.Startup.Flight);

            // Gravity along +X, +Y and the first diagonal, at the surface, 1.1 x and 2 x out.
            Console.WriteLine("gravity (m/s^2):");
            // Indices 0, 2 and 6 are +X, +Y and the all-positive diagonal, each scaled from its
            // own surface radius; with the stock pull, gMagnitudeAtCenter / r² gives 9.80665 m/s²
            // when the offset is 0 and a quarter of that at twice the distance.
            foreach (int i in new[] { 0, 2, 6 })
            {
                double surface = radius + offsets[i];
                foreach (double factor in new[] { 1.0, 1.1, 2.0 })
                {
                    Vector3d g = FlightGlobals.getGeeForceAtPosition(directions[i] * (surface * factor), made.Body);
                    Console.WriteLine("  " + V(directions[i]) + " x " + F(surface * factor) + " m: " + V(g) +
                        "  |g| " + F(g.magnitude));
                }
            }

            // The camera's up axis with the vessel on the +X surface.
            Vessel vessel = new Vessel();
            vessel.mainBody = made.Body;
            vessel.position = directions[0] * (radius + offsets[0]);
            // CameraUp reads the frame for the active vessel, so the vessel is made active before
            // the camera loop.
            FlightGlobals.ActiveVessel = vessel;
            foreach (FlightCamera.Modes mode in new[] { FlightCamera.Modes.FREE, FlightCamera.Modes.AUTO })
            {
                Console.WriteLine("camera up in " + mode + ": " + V(Host.CameraUp(mode)));
            }

            // The radius is zeroed first, so any value printed afterwards comes from UpdateVisual.
            made.Pqs.visibleRadius = 0.0;
            made.Pqs.UpdateVisual();
            Console.WriteLine("visibility: horizonDistance " + F(made.Pqs.horizonDistance) + ", horizonAngle " +
                F(made.Pqs.horizonAngle) + ", visibleRadius " + made.Pqs.visibleRadius.ToString(Invariant));

            // Orbit drift compensation on the surface, then far out, then after the flight ends.
            flight.SendMessage("FixedUpdate");
            Console.WriteLine("orbit drift compensation at the surface: " + GameSettings.ORBIT_DRIFT_COMPENSATION);
            // The same FixedUpdate runs again with the vessel ten radii out, so the two printed
            // settings can be compared.
            vessel.position = directions[0] * (10.0 * radius);
            flight.SendMessage("FixedUpdate");
            Console.WriteLine("orbit drift compensation at 10 x radius: " + GameSettings.ORBIT_DRIFT_COMPENSATION);
            // Destroying the holder runs each flight addon's OnDestroy, and clearing the active
            // vessel leaves no vessel for the next body.
            UnityEngine.Object.Destroy(flight);
            FlightGlobals.ActiveVessel = null;
        }

        private static ConfigNode Node(ConfigNode node, string name)
        {
            // The first child with that name, or null; a null parent passes straight through, so
            // calls can be chained.
            return node?.nodes.Find(n => n.name == name);
        }

        private static string Value(ConfigNode node, string name)
        {
            return node?.values.Find(v => v.name == name)?.value;
        }

        private static double Number(ConfigNode node, string name, double fallback)
        {
            string text = Value(node, name);
            // The fallback covers only a missing value; text that isn't a number throws a
            // FormatException.
            return text != null ? double.Parse(text, NumberStyles.Float, Invariant) : fallback;
        }

        private static string F(double value)
        {
            // Up to four decimals, with trailing zeros dropped: 600000 gives "600000" and 1/√3
            // gives "0.5774".
            return value.ToString("0.####", Invariant);
        }

        private static string V(Vector3d v)
        {
            return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
        }
    }
}
