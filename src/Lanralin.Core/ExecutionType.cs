/*
 * Declares the ExecutionType mode enum and FCTokenKind, an ordered list of token kinds from EOF to
 * Format.
 */
namespace Lanralin.Core
{
	using System;
	using System.Runtime.Serialization.Json;
	using Lanralin.Misc;
	using System.Xml.Serialization;


	public enum ExecutionType
	{
		Regular,
		Simulation
	}

	public enum FCTokenKind
	{
		EOF,
		Id,
		Op,
		Keyword,
		Double,
		Int,
		String,
		DateTime,
		Format
	}
}
