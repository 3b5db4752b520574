/*
 * Marker attribute with no properties and no constructor arguments.
 */
using System;

namespace MelteRex.UI
{
    class CustomCategoryAttribute : Attribute
    {
        public CustomCategoryAttribute() { }
    }
}
