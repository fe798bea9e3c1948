/*
 * Stand-in for the Kopernicus planet mod, which can't be had here: the attributes, parsers and
 * mod loader base that the loader uses, and the parser's part that applies a config node to an
 * object through its [ParserTarget] members.
 */
using System;
using System.Globalization;
using System.Reflection;
using Kopernicus.ConfigParser.Attributes;
using Kopernicus.ConfigParser.Enumerations;
using Kopernicus.ConfigParser.Interfaces;
using UnityEngine;

namespace Kopernicus.ConfigParser.Enumerations
{
    public enum ConfigType
    {
        Value,
        Node
    }
}

namespace Kopernicus.ConfigParser.Attributes
{
    /// <summary>
    /// Names the config value or node that a member is read from.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class ParserTarget : Attribute
    {
        public readonly string FieldName;

        public ParserTarget(string fieldName)
        {
            FieldName = fieldName;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RequireConfigType : Attribute
    {
        public readonly ConfigType Type;

        public RequireConfigType(ConfigType type)
        {
            Type = type;
        }
    }
}

namespace Kopernicus.ConfigParser.Interfaces
{
    /// <summary>
    /// Called before and after the parser fills an object's members.
    /// </summary>
    public interface IParserEventSubscriber
    {
        void Apply(ConfigNode node);

        void PostApply(ConfigNode node);
    }

    /// <summary>
    /// A type that the parser sets from a value's text.
    /// </summary>
    public interface IParsable
    {
        void SetFromString(string s);
    }
}

namespace Kopernicus.ConfigParser.BuiltinTypeParsers
{
    public class NumericParser<T> : IParsable where T : struct
    {
        public T Value;

        public NumericParser()
        {
        }

        public NumericParser(T value)
        {
            Value = value;
        }

        public void SetFromString(string s)
        {
            Value = (T)Convert.ChangeType(s.Trim(), typeof(T), CultureInfo.InvariantCulture);
        }

        public static implicit operator T(NumericParser<T> parser)
        {
            return parser.Value;
        }

        public static implicit operator NumericParser<T>(T value)
        {
            return new NumericParser<T>(value);
        }
    }

    public class EnumParser<T> : IParsable where T : struct, Enum
    {
        public T Value;

        public EnumParser()
        {
        }

        public EnumParser(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Enum names are matched without case.
        /// </summary>
        public void SetFromString(string s)
        {
            Value = Enum.Parse<T>(s.Trim(), true);
        }

        public static implicit operator T(EnumParser<T> parser)
        {
            return parser.Value;
        }

        public static implicit operator EnumParser<T>(T value)
        {
            return new EnumParser<T>(value);
        }
    }
}

namespace Kopernicus.ConfigParser
{
    public static class Parser
    {
        /// <summary>
        /// Applies a node to an object: its IParserEventSubscriber.Apply first, then each
        /// [ParserTarget] member from the value or child node of that exact name, then PostApply.
        /// A value that fails to parse is logged and skipped.
        /// </summary>
        public static void LoadInto(object target, ConfigNode node)
        {
            IParserEventSubscriber subscriber = target as IParserEventSubscriber;
            subscriber?.Apply(node);

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (MemberInfo member in target.GetType().GetMembers(flags))
            {
                PropertyInfo property = member as PropertyInfo;
                FieldInfo field = member as FieldInfo;
                if (property == null && field == null)
                {
                    continue;
                }
                Type type = property != null ? property.PropertyType : field.FieldType;

                foreach (ParserTarget attribute in member.GetCustomAttributes<ParserTarget>(true))
                {
                    object parsed = null;
                    ConfigNode.Value value = node.values.Find(v => v.name == attribute.FieldName);
                    ConfigNode child = node.nodes.Find(n => n.name == attribute.FieldName);
                    try
                    {
                        if (value != null && type == typeof(string))
                        {
                            parsed = value.value;
                        }
                        else if (value != null && typeof(IParsable).IsAssignableFrom(type))
                        {
                            IParsable parser = (IParsable)Activator.CreateInstance(type);
                            parser.SetFromString(value.value);
                            parsed = parser;
                        }
                        else if (child != null && type.GetCustomAttribute<RequireConfigType>(true)?.Type == ConfigType.Node)
                        {
                            parsed = Activator.CreateInstance(type);
                            LoadInto(parsed, child);
                        }
                        else
                        {
                            continue;
                        }

                        if (property != null)
                        {
                            property.SetValue(target, parsed);
                        }
                        else
                        {
                            field.SetValue(target, parsed);
                        }
                    }
                    catch (Exception e)
                    {
                        Exception cause = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                        Debug.LogWarning("[Kopernicus] " + node.name + ": " + attribute.FieldName +
                            " could not be read: " + cause.Message);
                    }
                }
            }

            subscriber?.PostApply(node);
        }
    }
}

namespace Kopernicus.Configuration.ModLoader
{
    /// <summary>
    /// Base of a mod loader: holds the mod it made.
    /// </summary>
    public abstract class ModLoader<T> where T : PQSMod
    {
        public T Mod { get; set; }

        /// <summary>
        /// Puts a new mod on a child object of the sphere.
        /// </summary>
        public void Create(PQS pqsVersion)
        {
            GameObject child = new GameObject(typeof(T).Name);
            child.transform.parent = pqsVersion.transform;
            Mod = child.AddComponent<T>();
            Mod.sphere = pqsVersion;
        }
    }
}
