/*
 * Attribute holding a font name string, which MaterialIconExtensions reads through reflection.
 */
using System;

namespace MaterialDesign.Icons
{
    class IconFontNameAttribute : Attribute
    {
        public IconFontNameAttribute(string iconFontName)
        {
            Name = iconFontName;
        }

        public string Name { get; }
    }
}
