/*
 * Stand-in for the Unity engine, which can't be had here: only the members that the mod and its
 * host call. Objects live in plain memory; AddComponent runs Awake, SendMessage runs a method by
 * name and Destroy runs OnDestroy, as the engine does, and a destroyed object compares equal to
 * null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// Base of everything the engine owns.
    /// </summary>
    public class Object
    {
        private bool destroyed;

        public string name { get; set; }

        /// <summary>
        /// Destroys a component, calling its OnDestroy, or a game object with its components and
        /// children.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            obj.destroyed = true;
            if (obj is Component component)
            {
                component.gameObject.Remove(component);
                Messages.Send(component, "OnDestroy");
            }
            else if (obj is GameObject gameObject)
            {
                gameObject.DestroyContents();
            }
        }

        /// <summary>
        /// A destroyed object equals null, as in the engine.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Calls a parameterless method by name, private ones and those of base classes included.
    /// </summary>
    internal static class Messages
    {
        internal static void Send(object target, string methodName)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.DeclaredOnly;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, flags, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    continue;
                }
                try
                {
                    method.Invoke(target, null);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                return;
            }
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Makes the component, attaches it and calls its Awake.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            Messages.Send(component, "Awake");
            return component;
        }

        /// <summary>
        /// Calls the named method on every component that has one.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray())
            {
                Messages.Send(component, methodName);
            }
        }

        internal T Find<T>() where T : class
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.Find<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal void Remove(Component component)
        {
            components.Remove(component);
        }

        internal void DestroyContents()
        {
            foreach (Component component in components.ToArray())
            {
                Destroy(component);
            }
            foreach (Transform child in transform.children.ToArray())
            {
                Destroy(child.gameObject);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        /// <summary>
        /// The first component of type T on this object or on any object below it. Every object
        /// here is active, so includeInactive changes nothing.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            return gameObject.Find<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform(GameObject gameObject)
        {
            this.gameObject = gameObject;
        }

        public GameObject gameObject { get; }

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                parentTransform?.children.Add(this);
            }
        }

        /// <summary>
        /// The rotation in the world frame.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 TransformDirection(Vector3 direction)
        {
            return rotation * direction;
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up
        {
            get { return new Vector3(0f, 1f, 0f); }
        }

        public static Vector3 right
        {
            get { return new Vector3(1f, 0f, 0f); }
        }

        public float sqrMagnitude
        {
            get { return x * x + y * y + z * z; }
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vector3 operator -(Vector3 v)
        {
            return new Vector3(-v.x, -v.y, -v.z);
        }
    }

    /// <summary>
    /// A rotation as a unit quaternion.
    /// </summary>
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity
        {
            get { return new Quaternion(0f, 0f, 0f, 1f); }
        }

        public static Quaternion Inverse(Quaternion q)
        {
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        /// <summary>
        /// A turn of angle degrees about axis; a zero axis gives no turn.
        /// </summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double length = Math.Sqrt((double)axis.x * axis.x + (double)axis.y * axis.y + (double)axis.z * axis.z);
            if (!(length > 1e-12))
            {
                return identity;
            }
            double half = angle * Math.PI / 360.0;
            double s = Math.Sin(half) / length;
            return new Quaternion((float)(axis.x * s), (float)(axis.y * s), (float)(axis.z * s), (float)Math.Cos(half));
        }

        /// <summary>
        /// The rotation that turns +Z onto forward and +Y as near to upwards as it can lie across
        /// forward.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            double[] f = Normalized(forward.x, forward.y, forward.z);
            if (f == null)
            {
                return identity;
            }
            double[] r = Normalized(upwards.y * f[2] - upwards.z * f[1], upwards.z * f[0] - upwards.x * f[2],
                upwards.x * f[1] - upwards.y * f[0]);
            if (r == null)
            {
                // Upwards lies along forward: any axis across forward serves.
                r = Math.Abs(f[0]) < 0.9 ? Normalized(0.0, f[2], -f[1]) : Normalized(-f[2], 0.0, f[0]);
            }
            double[] u = { f[1] * r[2] - f[2] * r[1], f[2] * r[0] - f[0] * r[2], f[0] * r[1] - f[1] * r[0] };

            // The matrix with columns r, u, f, turned into a quaternion.
            double trace = r[0] + u[1] + f[2];
            double qx, qy, qz, qw;
            if (trace > 0.0)
            {
                double s = Math.Sqrt(trace + 1.0) * 2.0;
                qw = 0.25 * s;
                qx = (u[2] - f[1]) / s;
                qy = (f[0] - r[2]) / s;
                qz = (r[1] - u[0]) / s;
            }
            else if (r[0] > u[1] && r[0] > f[2])
            {
                double s = Math.Sqrt(1.0 + r[0] - u[1] - f[2]) * 2.0;
                qw = (u[2] - f[1]) / s;
                qx = 0.25 * s;
                qy = (u[0] + r[1]) / s;
                qz = (f[0] + r[2]) / s;
            }
            else if (u[1] > f[2])
            {
                double s = Math.Sqrt(1.0 + u[1] - r[0] - f[2]) * 2.0;
                qw = (f[0] - r[2]) / s;
                qx = (u[0] + r[1]) / s;
                qy = 0.25 * s;
                qz = (f[1] + u[2]) / s;
            }
            else
            {
                double s = Math.Sqrt(1.0 + f[2] - r[0] - u[1]) * 2.0;
                qw = (r[1] - u[0]) / s;
                qx = (f[0] + r[2]) / s;
                qy = (f[1] + u[2]) / s;
                qz = 0.25 * s;
            }
            return new Quaternion((float)qx, (float)qy, (float)qz, (float)qw);
        }

        private static double[] Normalized(double x, double y, double z)
        {
            double length = Math.Sqrt(x * x + y * y + z * z);
            return length > 1e-9 ? new[] { x / length, y / length, z / length } : null;
        }

        /// <summary>
        /// Rotates a vector: v + 2w(q × v) + 2q × (q × v).
        /// </summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            double tx = 2.0 * ((double)q.y * v.z - (double)q.z * v.y);
            double ty = 2.0 * ((double)q.z * v.x - (double)q.x * v.z);
            double tz = 2.0 * ((double)q.x * v.y - (double)q.y * v.x);
            return new Vector3(
                (float)(v.x + q.w * tx + (q.y * tz - q.z * ty)),
                (float)(v.y + q.w * ty + (q.z * tx - q.x * tz)),
                (float)(v.z + q.w * tz + (q.x * ty - q.y * tx)));
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("[Log] " + message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("[Warning] " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[Error] " + message);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
