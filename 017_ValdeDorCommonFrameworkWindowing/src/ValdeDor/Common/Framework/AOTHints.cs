/*
 * References generic instantiations so that ahead-of-time builds generate code for Param<T> and
 * TraitAnonymous<T> over each listed type: asset pointers, transform types, primitives, Unity
 * vectors and Unity.Mathematics types. These private methods are not meant to run, since both
 * throw when called and the objects they create are discarded. WrappedTypeHints calls
 * ValueWrapperConstructorHints once per type, and that method constructs one Param<T> and one
 * TraitAnonymous<T>. To cover another type, add a call for it to the list.
 */
using System;
using ValdeDor.Common.Architecture.Components;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Scrolls;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Operators;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Entities.Environments;
using ValdeDor.Common.Assets.Types.Sparks.Entities.Player;
using ValdeDor.Common.Assets.Types.Sparks.Entities.Targetables.Objects.Scenery;
using ValdeDor.Common.Framework.Windowing.Elements;
using ValdeDor.Common.Framework.Windowing.InstanceData;
using ValdeDor.Common.Utilities;
using SharpFont;
using Unity.Mathematics;
using UnityEngine;
using Matrix4x4 = UnityEngine.Matrix4x4;

namespace ValdeDor.Common.Framework
{
    public static class AOTHints
    {
        private static void WrappedTypeHints()
        {
            // Each call names a closed generic method, and through it the Param<T> and
            // TraitAnonymous<T> constructors for that T.
            ValueWrapperConstructorHints<BookPtr>();
            ValueWrapperConstructorHints<ChapterPtr>();
            ValueWrapperConstructorHints<MapPtr>();
            ValueWrapperConstructorHints<SparkPtr>();
            
            ValueWrapperConstructorHints<PortalPtr>();
            
            ValueWrapperConstructorHints<Position>();
            ValueWrapperConstructorHints<Rotation>();
            ValueWrapperConstructorHints<Scale2>();
            ValueWrapperConstructorHints<Scale3>();
            
            ValueWrapperConstructorHints<float>();
            ValueWrapperConstructorHints<double>();
            ValueWrapperConstructorHints<byte>();
            ValueWrapperConstructorHints<sbyte>();
            ValueWrapperConstructorHints<ushort>();
            ValueWrapperConstructorHints<short>();
            ValueWrapperConstructorHints<uint>();
            ValueWrapperConstructorHints<int>();
            ValueWrapperConstructorHints<ulong>();
            ValueWrapperConstructorHints<long>();
            ValueWrapperConstructorHints<string>();
            ValueWrapperConstructorHints<char>();
            ValueWrapperConstructorHints<Guid>();
            
            ValueWrapperConstructorHints<Vector2>();
            ValueWrapperConstructorHints<Vector3>();
            ValueWrapperConstructorHints<Matrix4x4>();
            
            ValueWrapperConstructorHints<float2>();
            ValueWrapperConstructorHints<float3>();
            ValueWrapperConstructorHints<float4>();
            ValueWrapperConstructorHints<float2x2>();
            ValueWrapperConstructorHints<float2x3>();
            ValueWrapperConstructorHints<float2x4>();
            ValueWrapperConstructorHints<float3x2>();
            ValueWrapperConstructorHints<float3x3>();
            ValueWrapperConstructorHints<float3x4>();
            ValueWrapperConstructorHints<float4x2>();
            ValueWrapperConstructorHints<float4x3>();
            ValueWrapperConstructorHints<float4x4>();
            ValueWrapperConstructorHints<Unity.Mathematics.Random>();

            // Execution reaches this throw only if the method is called; the calls above are what
            // matter, because referencing them is enough for the build to include them.
            throw new Exception("Do not call this method. It is for AOT compilation hints only.");
        }

        private static void ValueWrapperConstructorHints<T>()
        {
            _ = new Param<T>();
            // The empty string and default(T) are placeholder arguments whose only purpose is to
            // reference the two-argument constructor for T.
            _ = new TraitAnonymous<T>("", default);

            throw new Exception("Do not call this method. It is for AOT compilation hints only.");
        }

        private class MyClass<T>
        {
            public T Value { get; set; }
        }
    }
}
