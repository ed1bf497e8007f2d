/*
 * Snapshot of a trait's Guid, its ToJson output and its label; the parameterless constructor
 * leaves every field at its default.
 */
using System;
using ValdeDor.Common.Architecture.Entities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Common;

public class TraitJson
{
	public TraitJson()
	{

	}

	public TraitJson(ITrait trait)
	{
		Guid  = trait.Guid;
		Json  = trait.ToJson();
		Label = trait.Label;
	}

	public Guid Guid;
	public string Json, Label;
}
