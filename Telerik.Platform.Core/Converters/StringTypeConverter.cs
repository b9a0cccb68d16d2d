/*
 * Converts assembly-qualified type names to Type objects and back, so a Type-valued setting can be
 * stored as text.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;

namespace Telerik.Platform.Core.Converters
{
    /// <summary>
    /// Converts between a type name ("Namespace.Type, Assembly") and the Type.
    /// </summary>
    public class StringTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var name = value as string;
            if (name == null)
                return base.ConvertFrom(context, culture, value);
            // Type.GetType returns null for an unknown name, which becomes a
            // ConfigurationErrorsException naming it; a name without an assembly part is searched
            // only in this converter's assembly and mscorlib.
            var type = Type.GetType(name);
            if (type == null)
                throw new ConfigurationErrorsException("The type \"" + name + "\" could not be found.");
            return type;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            var type = value as Type;
            // Writes only the full name and the assembly's simple name, e.g. "System.Uri, System",
            // leaving out version, culture and key, so the text reads back through Type.GetType
            // above.
            if (type != null && destinationType == typeof(string))
                return type.FullName + ", " + type.Assembly.GetName().Name;
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
