/*
 * Holds methods that are never meant to run. Each call inside them names a generic instantiation,
 * so an ahead-of-time compiled build generates code for the value wrappers over every listed type.
 * Both methods throw if invoked.
 */
using ValdeDor.Common.Utilities.UI.Binding;
using UnityEngine;

// ReSharper disable all - no man! This is for AOT hints only, no real reason to make this tidy!

namespace ValdeDor.Common.Utilities.UI
{
	/// <summary>
	/// Holds hint-type methods to ensure our value wrappers are AOT-compiled
	/// </summary>
	public static class AOTHints
	{
		/// <summary>
		/// Ensures AOT version of all value wrapper constructors are available
		/// </summary>
		static void WrappedTypeHints()
		{
			//
			// projects
			//

			ValueWrapperConstructorHints<Assets.Types.Books.BookPtr   >();
			ValueWrapperConstructorHints<Assets.Types.Chapters.ChapterPtr   >();
			ValueWrapperConstructorHints<Assets.Types.Sparks.Configs.DatumPtr   >();
			ValueWrapperConstructorHints<Assets.Types.Maps.MapPtr   >();
			ValueWrapperConstructorHints<Assets.Types.Sparks.SparkPtr   >();
			ValueWrapperConstructorHints<Assets.Types.Sparks.Entities.Environments.PortalPtr   >();
			// These types get the same wrapper instantiations as the built-in types below.
			ValueWrapperConstructorHints<Architecture.Components.Position   >();
			ValueWrapperConstructorHints<Architecture.Components.Rotation   >();
			ValueWrapperConstructorHints<Architecture.Components.Scale2   >();
			ValueWrapperConstructorHints<Architecture.Components.Scale3   >();
			

			//
			// builtin
			//
			ValueWrapperConstructorHints<float   >();
			// Value types such as these need their own compiled code for each generic
			// instantiation, so each one is listed separately.
			ValueWrapperConstructorHints<double    >();
			ValueWrapperConstructorHints<byte  >();
			ValueWrapperConstructorHints<sbyte >();
			ValueWrapperConstructorHints<ushort>();
			ValueWrapperConstructorHints<short >();
			ValueWrapperConstructorHints<uint  >();
			ValueWrapperConstructorHints<int   >();
			ValueWrapperConstructorHints<ulong >();
			ValueWrapperConstructorHints<long  >();
			ValueWrapperConstructorHints<string>();
			ValueWrapperConstructorHints<char  >();
			ValueWrapperConstructorHints<System.Guid  >();
			ValueWrapperConstructorHints<Vector2>();
			ValueWrapperConstructorHints<Vector3>();
			ValueWrapperConstructorHints<Matrix4x4>();
			// The Unity.Mathematics vector and matrix structs are value types too, so each size is
			// named separately.
			ValueWrapperConstructorHints<Unity.Mathematics.float2 >();
			ValueWrapperConstructorHints<Unity.Mathematics.float3 >();
			ValueWrapperConstructorHints<Unity.Mathematics.float4 >();
			ValueWrapperConstructorHints<Unity.Mathematics.float2x2 >();
			ValueWrapperConstructorHints<Unity.Mathematics.float2x3 >();
			ValueWrapperConstructorHints<Unity.Mathematics.float2x4 >();
			ValueWrapperConstructorHints<Unity.Mathematics.float3x2 >();
			ValueWrapperConstructorHints<Unity.Mathematics.float3x3 >();
			ValueWrapperConstructorHints<Unity.Mathematics.float3x4 >();
			ValueWrapperConstructorHints<Unity.Mathematics.float4x2 >();
			ValueWrapperConstructorHints<Unity.Mathematics.float4x3 >();
			ValueWrapperConstructorHints<Unity.Mathematics.float4x4 >();
			ValueWrapperConstructorHints<Unity.Mathematics.Random  >();
			
			// Nothing in this class calls this private method, so the throw only guards against it
			// being called by mistake.
			throw new System.Exception("Do not call this method. It is for AOT compilation hints only.");
		}

		/// <summary>
		/// Ensure constructors of value wrappers are AOT compiled
		/// </summary>
		static void ValueWrapperConstructorHints<T>()
		{
			// Each new expression references the constructor of that wrapper for T, and the
			// created objects are discarded.
			new Param<T>();
			new ParamSync<T>();
			new BindableParam<T>();
			// The arguments never matter at runtime, since the method is never run.
			new Assets.Types.Sparks.Elements.Libraries.Traits.TraitAnonymous<T>("", default(T));
			// MyClass<T> supplies an object with a property named "Value", matching the name
			// passed to both property wrappers.
			new PropertyWrapper  <T>(new MyClass<T>(), "Value");
			new PropertyWrapperRO<T>(new MyClass<T>(), "Value");
			throw new System.Exception("Do not call this method. It is for AOT compilation hints only.");
		}

		/// <summary>
		/// Exists only to give the property wrappers a type with a settable T property called
		/// Value.
		/// </summary>
		class MyClass<T>
		{
			public T Value { get; set; }
		}
	}
}
