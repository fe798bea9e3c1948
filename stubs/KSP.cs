/*
 * Stand-in for Kerbal Space Program's own types, which can't be had here: only the members that
 * the mod and its host call. The three methods that the mod patches are real methods that are
 * never inlined, so that a patch is reached; stock gravity is the plain pull toward the body's
 * centre.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public double magnitude
    {
        get { return Math.Sqrt(x * x + y * y + z * z); }
    }

    public static Vector3d operator *(Vector3d v, double d)
    {
        return new Vector3d(v.x * d, v.y * d, v.z * d);
    }

    public static explicit operator Vector3(Vector3d v)
    {
        return new Vector3((float)v.x, (float)v.y, (float)v.z);
    }
}

/// <summary>
/// A body's terrain sphere.
/// </summary>
public class PQS : MonoBehaviour
{
    public double radius;
    public double radiusMin;
    public double visibleAltitude;
    public double visibleRadius;
    public double horizonDistance;
    public double horizonAngle;
    public double halfChord;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisual()
    {
    }

    public class VertexBuildData
    {
        public Vector3d directionFromCenter;
        public double vertHeight;
    }
}

/// <summary>
/// A terrain modifier on a child object of its sphere.
/// </summary>
public class PQSMod : MonoBehaviour
{
    public PQS sphere;

    public virtual void OnSetup()
    {
    }

    public virtual void OnVertexBuildHeight(PQS.VertexBuildData data)
    {
    }

    public virtual double GetVertexMaxHeight()
    {
        return 0.0;
    }

    public virtual double GetVertexMinHeight()
    {
        return 0.0;
    }
}

public class CelestialBody
{
    public PQS pqsController;
    public Vector3d position;
    public double gMagnitudeAtCenter;
}

public class Vessel
{
    public CelestialBody mainBody;

    /// <summary>
    /// Where the host has put the vessel, in the world frame.
    /// </summary>
    public Vector3d position;

    public Vector3d GetWorldPos3D()
    {
        return position;
    }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static CelestialBody currentMainBody;

    /// <summary>
    /// The stock pull at pos: gMagnitudeAtCenter / r², toward the body's centre.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector3d getGeeForceAtPosition(Vector3d pos, CelestialBody mainBody)
    {
        double dx = pos.x - mainBody.position.x;
        double dy = pos.y - mainBody.position.y;
        double dz = pos.z - mainBody.position.z;
        double r = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        double g = mainBody.gMagnitudeAtCenter / (r * r);
        return new Vector3d(-dx / r * g, -dy / r * g, -dz / r * g);
    }
}

public class FlightCamera
{
    public static FlightCamera fetch;

    public Modes mode;

    public enum Modes
    {
        AUTO,
        FREE
    }

    /// <summary>
    /// The camera's rest frame; the stock one here is the world frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Quaternion GetCameraFoR()
    {
        return Quaternion.identity;
    }
}

public static class GameSettings
{
    public static bool ORBIT_DRIFT_COMPENSATION = true;
}

/// <summary>
/// Marks a behaviour that the game starts in a scene: once only, or each time the scene opens.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }

    public enum Startup
    {
        MainMenu,
        Flight
    }
}

/// <summary>
/// A node of the game's .cfg text: named values and child nodes.
/// </summary>
public class ConfigNode
{
    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name)
    {
        this.name = name;
    }

    public class Value
    {
        public string name;
        public string value;

        public Value(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    /// <summary>
    /// Reads .cfg text into a root node that holds its top-level values and nodes. A line is
    /// "name = value" (the value is the rest of the line), a node's name with its "{" on the same
    /// or the next line, or a "}" that closes the node. A node opened and closed on one line,
    /// "Name { a = 1 b = 2 }", holds one value whose text runs to the closing brace. "//" starts
    /// a comment.
    /// </summary>
    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pendingName = null;

        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0)
            {
                line = line.Substring(0, comment);
            }
            line = line.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (pendingName != null && line.StartsWith("{", StringComparison.Ordinal))
            {
                line = pendingName + " " + line;
            }
            pendingName = null;

            int brace = line.IndexOf('{');
            int equals = line.IndexOf('=');
            if (line == "}")
            {
                if (open.Count > 1)
                {
                    open.Pop();
                }
            }
            else if (brace >= 0 && (equals < 0 || brace < equals))
            {
                ConfigNode node = new ConfigNode(line.Substring(0, brace).Trim());
                open.Peek().nodes.Add(node);
                string rest = line.Substring(brace + 1).Trim();
                AddValue(node, rest);
                if (!rest.EndsWith("}", StringComparison.Ordinal))
                {
                    open.Push(node);
                }
            }
            else if (equals >= 0)
            {
                AddValue(open.Peek(), line);
            }
            else
            {
                pendingName = line;
            }
        }
        return root;
    }

    private static void AddValue(ConfigNode node, string line)
    {
        int equals = line.IndexOf('=');
        if (equals >= 0)
        {
            node.values.Add(new Value(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
        }
    }
}
