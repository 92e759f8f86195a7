/*
 * Declares the serializable bit-flag enum AlertParamKind and the plain LanralinCoreStatus enum.
 */
using System.Runtime.Serialization;
using System;
using Lanralin.Misc;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Drawing.Imaging;
namespace Lanralin.Core
{
	[DataContract(Namespace = "")]
	[Flags]
	public enum AlertParamKind
	{
		[EnumMember]
		None = 0,
		[EnumMember]
		Bool = 1,
		[EnumMember]
		Number = 2,
		[EnumMember]
		Text = 4,
		[EnumMember]
		List = 8,
		[EnumMember]
		FieldValue = 16,
		[EnumMember]
		AnyValue = (Bool | Number | Text | List | FieldValue),

		[EnumMember]
		Item = 32,
		[EnumMember]
		Field = 64,
		[EnumMember]
		Operator = 128
	}

	public enum LanralinCoreStatus
	{
		Ready,
		Starting,
		Down,
		Unknown
	}
}
