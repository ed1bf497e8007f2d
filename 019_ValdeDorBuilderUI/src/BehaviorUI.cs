using System;
using System.Collections.Generic;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;
using Newtonsoft.Json;
using ValdeDor.Common.Assets.Types.Sparks;

namespace ValdeDor.Builder.UI
{
	/// <summary>
	/// Contains data specific to builders that define how and where an element is placed and presented.  Serialized within
	/// the SubGraph.
	/// </summary>
	[Serializable]
	public class BehaviorUI : IGuid, IChild<ChapterUI>, IChild<SubGraph>, IMatchable, IPosition2d
	{
		/// The behavior that this UI element represents.
		private IBehavior target;

		/// The position of the UI element in 2D space.
		public Vector2 Position { get; set; }

		/// The global identifier as a GUID.
		public Guid Guid { get; set; }

		/// The chapter that contains this element.
		public ChapterUI Chapter { get; set; }

		/// The SubGraph that contains this element.
		public SubGraph SubGraph { get; set; }

		/// <summary>
		/// The stored target is used only while its spark still has an Actor. Otherwise it is
		/// looked up again in the chapter by Guid, so it can be null when nothing matches. A null
		/// Chapter throws here.
		/// </summary>
		[JsonIgnore]
		public IBehavior Target
		{
			get
			{
				if (target != null && target.Spark is Spark spark && spark.Actor != null)
				{
					return target;
				}
				target = BuilderUIUtility.FindBehavior(Chapter.Target, Guid);
				return target;
			}
		}

		/// The chapter that contains this element.
		ChapterUI IChild<ChapterUI>.Parent
		{
			get
			{
				return Chapter;
			}

			set
			{
				Chapter = value;
			}
		}

		/// The SubGraph that contains this element.
		SubGraph IChild<SubGraph>.Parent
		{
			get
			{
				return SubGraph;
			}

			set
			{
				SubGraph = value;
			}
		}

		/// <summary>
		/// Initializer for json.
		/// </summary>
		public BehaviorUI() { }

		/// <summary>
		/// Constructor that wraps a behavior.
		/// </summary>
		/// <param name="target">The behavior that will be associated with the UI element.</param>
		public BehaviorUI(IBehavior target)
		{
			// The UI Guid is the behavior's instance Guid. This is how Target finds the behavior
			// again and how Equals matches elements.
			Guid = target.GuidInstance;
			this.target = target;
		}

		/// <summary>
		/// Parent to child disconnection.
		/// </summary>
		public void DisconnectFromParents()
		{
			ObjectGraphUtility.Disconnect(Chapter, this);
			ObjectGraphUtility.Disconnect(SubGraph, this);
		}

		/// <summary>
		/// Returns the keywords associated with the behavior.
		/// </summary>
		/// <returns>Keywords associated with the behavior.</returns>
		public IEnumerable<string> GetKeywords()
		{
			if (Target == null)
			{
				yield break;
			}

			yield return Target.Name;
			// Target.Spark is used without a null check, so a behavior found without a spark would
			// throw here.
			yield return Target.Spark.Name;

			if (Target.Spark is Spark sparkInstance)
			{
				yield return sparkInstance.NameInstance;
			}

			foreach (Param param in Target.GetParams())
			{
				yield return param.Label;
				if (param is Param<string> stringParam)
				{
					yield return stringParam.Value;
				}
			}
		}

		/// <summary>
		/// Compares the BehaviorUI's GUID to determine equality.
		/// </summary>
		/// <param name="obj">The object to compare to.</param>
		/// <returns>If this GUID is equal to the other GUID.</returns>
		public override bool Equals(object obj)
		{
			// Two different UI objects with the same Guid are equal. GetHashCode is not overridden
			// to match this.
			return obj is BehaviorUI bUI && bUI.Guid == Guid;
		}
	}
}
