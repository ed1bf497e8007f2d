/*
 * Supplies one shared Json.NET settings object that writes indented JSON, drops self-referencing
 * loops instead of throwing, and filters properties through a custom contract resolver. The
 * resolver gives each property a predicate, used for both writing and reading, that keeps the
 * property only when it has a setter and its type (or array element type) does not derive from a
 * listed Unity type. ParticleSystemRenderer is let through. Fields get no predicate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data
{
    public class JsonSettings : JsonSerializerSettings
    {
        public static readonly JsonSettings Instance = new JsonSettings
        {
            //Ignores anything which is not a serializable type e.g. textures, meshes etc.
            ContractResolver = new Resolver(),

            Formatting = Formatting.Indented,

            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };
        
        private class Resolver : DefaultContractResolver
        {
            private static readonly IReadOnlyList<Type> SkipSerializationTypes = new List<Type>
            {
                typeof(Texture),
                typeof(Mesh),
                typeof(Collider),
                typeof(Component),
                typeof(Sprite),
                typeof(Material),
                typeof(Shader)
            }.AsReadOnly();
            
            //If we have an exception on a type that shouldn't be stripped, add it here
            private static readonly IReadOnlyList<Type> ExceptionSerializationTypes = new List<Type>
            {
                typeof(ParticleSystemRenderer)
            }.AsReadOnly();
            
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var prop = base.CreateProperty(member, memberSerialization);
                if (member is PropertyInfo pi)
                {
                    // ShouldSkip returns true for properties to keep, so a get-only int property
                    // and a writable Mesh property are both left out.
                    prop.ShouldSerialize = instance => ShouldSkip(pi);
                    prop.ShouldDeserialize = instance => ShouldSkip(pi);
                }
                return prop;
            }
            
            private static bool ShouldSkip(PropertyInfo propertyInfo)
            {
                bool writable = propertyInfo.CanWrite;
                bool skipSerialize = IsSkipSerializationType(propertyInfo.PropertyType);
                return writable && !skipSerialize;
            }

            private static bool IsSkipSerializationType(Type type)
            {
                // Only arrays, pointer types and by-ref types have an element type: Texture2D[] is
                // checked as Texture2D, but List<Texture2D> is checked as itself and so is not
                // matched.
                if (type.GetElementType() is { } elementType)
                {
                    type = elementType;
                }
                
                foreach (var skipSerializationType in SkipSerializationTypes)
                {
                    if (skipSerializationType.IsAssignableFrom(type))
                    {
                        //check exceptions
                        foreach (var exceptionType in ExceptionSerializationTypes)
                        {
                            // ParticleSystemRenderer derives from Component, so it reaches this
                            // check and is kept.
                            if (exceptionType.IsAssignableFrom(type))
                            {
                                return false;
                            }
                        }

                        return true;
                    }
                }

                return false;
            }
        }
    }
}
