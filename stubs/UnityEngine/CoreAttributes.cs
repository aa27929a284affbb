// Stand-in for the Unity engine's scripting attributes (UnityEngine). Plain markers; SerializeField and
// NonSerialized steer which fields Object.Instantiate copies.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
}
