// Stand-in for Infralution.Localization.Wpf's ResourceEnumConverter (the library is served by no
// package registry): converts enum values to the texts a resource manager holds for them.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace Infralution.Localization.Wpf
{
    public class ResourceEnumConverter : EnumConverter
    {
        private readonly ResourceManager resources;

        public ResourceEnumConverter(Type enumType, ResourceManager resources)
            : base(enumType)
        {
            this.resources = resources;
        }

        /// <summary>
        /// A value converts to the resource named "EnumType_Value", or to its own name where there
        /// is none.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null && EnumType.IsInstanceOfType(value))
            {
                string name = Enum.GetName(EnumType, value) ?? value.ToString();
                return resources.GetString(EnumType.Name + "_" + name, culture ?? CultureManager.CurrentCulture) ?? name;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
