using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


namespace JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Framework
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Returns the first found attribute of the specified Type T.
        /// </summary>
        /// <typeparam name="T">The type of the attribute to search for</typeparam>
        /// <param name="typeWithAttributes">The object type containing the attributes</param>
        /// <returns>The first attribute of type T hooked to the type</returns>
        public static T GetAttribute<T>(this Type typeWithAttributes) where T : Attribute
        {
            // Returns null when the type carries no attribute of type T.
            return typeWithAttributes.GetAttributes<T>().FirstOrDefault();
        }


        /// <summary>
        /// Returns all attributes of the specified Type T.
        /// </summary>
        /// <typeparam name="T">The type of the attributes to search for</typeparam>
        /// <param name="typeWithAttributes">The object type containing the attributes</param>
        /// <returns>All attributes of type T hooked to the type</returns>
        public static IEnumerable<T> GetAttributes<T>(this Type typeWithAttributes) where T : Attribute
        {
            // False excludes attributes declared only on base classes. Being an iterator, the
            // lookup runs only when the result is enumerated.
            foreach (var att in Attribute.GetCustomAttributes(typeWithAttributes, typeof(T), false) ?? new Attribute[] { })
            {
                // This cast cannot fail, because GetCustomAttributes already returned only
                // instances of T or types derived from it.
                yield return (T)att;
            }
        }
    }
}
