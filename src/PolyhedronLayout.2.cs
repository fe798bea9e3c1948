using Kopernicus;
using Kopernicus.Configuration;
using Kopernicus.ConfigParser.Attributes;
using Kopernicus.ConfigParser.BuiltinTypeParsers;
using Kopernicus.ConfigParser.Enumerations;
using UnityEngine;

namespace PolyhedronPQS
{
    public enum PolyhedronLayout
    {
        /// <summary>
        /// Auto is the zero value, so unset fields default to it.
        /// </summary>
        Auto,
        Prism,
        Spread
    }
}
