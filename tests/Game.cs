/*
 * Bodies made as the host makes them, with the mod's patches installed once for the run and the
 * log recorded so that tests can look for the lines they expect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PolyhedronPQS.Example;
using Xunit;

namespace PolyhedronPQS.Tests
{
    /// <summary>
    /// Tests in this collection set the game's static state: the active vessel, the camera and
    /// the settings.
    /// </summary>
    [CollectionDefinition("Flight", DisableParallelization = true)]
    public sealed class FlightCollection
    {
    }

    internal static class Game
    {
        public const double Radius = 600000.0;
        public const double G = Host.StandardGravity;

        private static readonly Recorder log = new Recorder();

        static Game()
        {
            Console.SetOut(log);
            Host.StartAddons(KSPAddon.Startup.MainMenu);
        }

        /// <summary>
        /// A body of radius 600 km and 1 g whose VertexHeightPolyhedron node holds these lines.
        /// </summary>
        public static HostBody Body(string name, params string[] lines)
        {
            string text = "VertexHeightPolyhedron\n{\n" + string.Join("\n", lines) + "\n}";
            return Host.MakeBody(name, Radius, 1.0, ConfigNode.Parse(text).nodes[0]);
        }

        public static Vector3d Unit(double x, double y, double z)
        {
            return new Vector3d(x, y, z) * (1.0 / new Vector3d(x, y, z).magnitude);
        }

        public static double Offset(HostBody body, double x, double y, double z)
        {
            return Host.Offset(body, Unit(x, y, z));
        }

        /// <summary>
        /// The point of the terrain surface in a direction.
        /// </summary>
        public static Vector3d Surface(HostBody body, double x, double y, double z)
        {
            return Unit(x, y, z) * (Radius + Offset(body, x, y, z));
        }

        public static void Near(double x, double y, double z, Vector3d actual, double tolerance)
        {
            Assert.Equal(x, actual.x, tolerance);
            Assert.Equal(y, actual.y, tolerance);
            Assert.Equal(z, actual.z, tolerance);
        }

        /// <summary>
        /// The log lines so far that hold the text.
        /// </summary>
        public static string[] Logged(string text)
        {
            return log.Lines(text);
        }

        private sealed class Recorder : TextWriter
        {
            private readonly List<string> lines = new List<string>();
            private readonly StringBuilder line = new StringBuilder();

            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }

            public override void Write(char value)
            {
                lock (lines)
                {
                    if (value == '\n')
                    {
                        lines.Add(line.ToString());
                        line.Clear();
                    }
                    else if (value != '\r')
                    {
                        line.Append(value);
                    }
                }
            }

            public string[] Lines(string text)
            {
                lock (lines)
                {
                    return lines.Where(l => l.Contains(text)).ToArray();
                }
            }
        }
    }
}
