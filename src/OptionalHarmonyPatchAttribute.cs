using System;

namespace ZalraRio
{
    // Soft-dependency runtime guard. A patch class marked with this attribute is never fatal if
    // its patch target is unavailable or incompatible. Awake reports the disabled patch and the
    // rest of ZalraRio continues initialization.
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class OptionalHarmonyPatchAttribute : Attribute
    {
        /// <summary>
        /// The attribute takes no arguments. Only its presence on the patch class matters.
        /// </summary>
        public OptionalHarmonyPatchAttribute()
        {
        }
    }
}
