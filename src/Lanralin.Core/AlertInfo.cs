/*
 * Defines data-contract types for alerts. AlertBase carries an alert's identity, times, message
 * and actions, and AlertToShow copies one through AlertBase's copy constructor and adds display
 * state. AlertActionInfo and AlertParameter also round-trip through XML elements named "Action"
 * and "Param", with their values held in attributes. AlertParameter stores its value as an object
 * whose runtime type depends on ParameterKind. It exposes SValue, FieldInfoVal and ItemInfoVal as
 * serialized views, and each view is active only for its own kinds. AlertTemplateInfo and
 * AlertsOccurred are plain carriers with value equality and a batch of alerts respectively.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using Lanralin.Misc;
using System.Runtime.Serialization;
using System.Diagnostics;

namespace Lanralin.Core
{
	//----------------------------------------------------------------------------------
	[DataContract(Namespace = "")]
	public class AlertBase
	{
		// ---------------------------------------------------------------
		protected AlertBase() { }

		// ---------------------------------------------------------------
		protected AlertBase(string templateId, int id, string itemId)
		{
			// Created is stamped with local time at construction, and an empty itemId leaves
			// ItemId null, so empty and null inputs look the same afterwards.
			TemplateId = templateId;
			Id = id;
			Created = DateTime.Now;
			if (! string.IsNullOrEmpty(itemId))
			{
				ItemId = itemId;
			}
		}

		// ---------------------------------------------------------------
		protected AlertBase(AlertBase alert)
		{
			// The source's virtual CopyTo does the full copy, so an override in the source's type
			// decides what reaches the new object.
			alert.CopyTo(this);
		}

		// ---------------------------------------------------------------
		[DataMember]
		public int Id { get; set; }
		[DataMember]
		public DateTime Created { get; set; }
		[DataMember]
		public string ItemId { get; set; } // item of the alert (if not cluster-alert)
		[DataMember]
		public string TemplateId { get; set; }
		[DataMember]
		public List<AlertActionInfo> ActionsList { get; set; }
		[DataMember]
		public DateTime? OccurTime { get; set; }
		[DataMember]
		public string Message { get; set; }
		[DataMember]
		public DateTime LastRefreshTime { get; set; }
		[DataMember]
		public string BaseCaption { get; set; }

		// ------------------------------------------------------------------
		public virtual void CopyTo(AlertBase alert, bool onlyData = false)
		{
			// A null target is ignored instead of throwing.
			if (alert == null)
			{
				return;
			}

			alert.Message = this.Message;
			alert.OccurTime = this.OccurTime;

			// With onlyData only Message and OccurTime move, which refreshes an alert's content
			// while keeping its identity fields.
			if (onlyData)
			{
				return;
			}

			alert.Id = this.Id;
			alert.TemplateId = this.TemplateId;
			alert.ItemId = this.ItemId;
			alert.Created = this.Created;
			alert.BaseCaption = this.BaseCaption;

			if (this.ActionsList != null)
			{
				// A new list is made so later adds or removes do not touch the source, but the
				// AlertActionInfo objects inside are shared.
				alert.ActionsList = new List<AlertActionInfo>(this.ActionsList);
			}
		}

		// ------------------------------------------------------------------
		/// <summary>
		/// Alert 1 are equal Alert2 if they have the same template, 
		/// occured at the same time, and has the same id
		/// ------------------------------------------------------------------
		public override bool Equals(object obj)
		{
			// Message and OccurTime take no part in equality, so a refreshed alert still equals
			// its earlier copy; TemplateId is compared with this side's Equals.
			AlertBase alert = obj as AlertBase;
			if (alert == null)
			{
				return false;
			}

			if (this.Id != alert.Id)
			{
				return false;
			}

			if (! this.TemplateId.Equals(alert.TemplateId))
			{
				return false;
			}

			if (!this.Created.Equals(alert.Created))
			{
				return false;
			}

			if (this.BaseCaption != alert.BaseCaption)
			{
				return false;
			}

			// Unequal when exactly one side has no action list; when both have one, the actions
			// must match position by position.
			if (this.ActionsList == null != (alert.ActionsList == null))
			{
				return false;
			}

			if (this.ActionsList != null && alert.ActionsList != null)
			{
				if (this.ActionsList.Count != alert.ActionsList.Count)
				{
					return false;
				}

				for (int i = 0; i < this.ActionsList.Count; i++)
				{
					if (! this.ActionsList[i].Equals(alert.ActionsList[i]))
					{
						return false;
					}
				}
			}
			return true;
		}

		// ------------------------------------------------------------------
		public override int GetHashCode()
		{
			// Hashing only Id stays consistent with Equals, because equal alerts always share an
			// Id.
			return Id.GetHashCode();
		}

		public string OccurTimeString
		{
			get
			{
				// A time from today shows only the clock, such as "14:05:09", while any other day
				// adds the day, month and two-digit year without zero padding.
				if (OccurTime == null)
				{
					return string.Empty;
				}
				if (OccurTime.Value.Date.Equals(DateTime.Now.Date))
				{
					return OccurTime.Value.ToString("HH:mm:ss");
				}
				return OccurTime.Value.ToString("d/M/yy HH:mm:ss");
			}
		}
		public override string ToString()
		{
			return string.Format("({0}) {1}", OccurTimeString, Message);
		}
	}

	//----------------------------------------------------------------------------------
	[DataContract(Namespace = "")]
	public class AlertActionInfo
	{
		// ---------------------------------------------------------------
		public AlertActionInfo(string kind, string outputVal, Dictionary<string, string> props)
		{
			// props may be null, which matches an action read from XML that has no extra
			// attributes.
			KindName = kind;
			OutputVal = outputVal;
			Props = props;
		}

		// ---------------------------------------------------------------
		public AlertActionInfo(XmlElement el)
		{
			// Kind and Output fill the two named properties, and every other attribute becomes a
			// Props entry; Props stays null when there are none.
			foreach (XmlAttribute attr in el.Attributes)
			{
				if (attr.Name == "Kind")
				{
					KindName = attr.Value;
				}
				else if (attr.Name == "Output")
				{
					OutputVal = attr.Value;
				}
				else
				{
					// props
					if (Props == null)
					{
						Props = new Dictionary<string, string>();
					}
					Props.Add(attr.Name, attr.Value);
				}
			}
		}

		// -----------------------------------------------------------------------------
		[DataMember]
		public string KindName { get; private set; }
		[DataMember]
		public string OutputVal { get; internal set; }
		/// <summary>
		/// Props is not a DataMember, so data-contract serialization carries only KindName and
		/// OutputVal.
		/// </summary>
		public Dictionary<string, string> Props { get; private set; }

		// ---------------------------------------------------------------
		public XmlElement GetAsXmlElement(XmlDocument doc)
		{
			// Mirrors the XML constructor: the Props entries come back as attributes beside Kind
			// and Output.
			XmlElement el = doc.CreateElement("Action");
			el.SetAttribute("Kind", KindName);
			el.SetAttribute("Output", OutputVal);
			if (Props != null)
			{
				foreach (var keyVal in Props)
				{
					el.SetAttribute(keyVal.Key, keyVal.Value);
				}
			}
			return el;
		}

		// -----------------------------------------------------------------------------
		public override bool Equals(object obj)
		{
			AlertActionInfo action = obj as AlertActionInfo;
			if (action == null)
			{
				return false;
			}

			if (! this.KindName.Equals(action.KindName))
			{
				return false;
			}
			
			if (! this.OutputVal.Equals(action.OutputVal))
			{
				return false;
			}

			// Props are compared through DictionaryExt, after kind and output have matched.
			if (! DictionaryExt.EqualsTo(this.Props, action.Props))
			{
				return false;
			}
			return true;
		}
	}

	//----------------------------------------------------------------------------------
	[DataContract(Namespace = "")]
	public class AlertParameter
	{
		// ---------------------------------------------------------------
		private string m_CellLocation;
		/// <summary>
		/// Holds a bool, a decimal, a string, an Item or ItemInfo, a Field or FieldInfo, or an
		/// AceOperator, depending on ParameterKind; FieldValue may hold any parsed type.
		/// </summary>
		private object m_Value;

		// ---------------------------------------------------------------
		public AlertParameter(string id, AlertParamKind paramKind, object value, string caption, string formula, Dictionary<string, string> props)
		{
			Id = id;
			ParameterKind = paramKind;
			m_Value = value;
			if (! string.IsNullOrEmpty(caption))
			{
				Caption = caption;
			}
			else
			{
				// GetDefaultCaption throws for kinds it does not list, such as FieldValue, so such
				// a parameter needs an explicit caption.
				Caption = GetDefaultCaption();
			}
			ValueReadOnly = true;
			// True for every kind whose enum value is below AnyValue.
			DependentProps = (paramKind < AlertParamKind.AnyValue);
			Formula = formula;
			Properties = props;
		}

		// ---------------------------------------------------------------
		public AlertParameter(XmlElement el)
		{
			// Id, Kind and Value attributes are required, and Enum.Parse throws on an unknown kind
			// name; Caption, Formula and Properties are not read from XML.
			Trace.Assert(el.Name == "Param");
			Id = el.Attributes["Id"].Value;
			string kindName = el.Attributes["Kind"].Value;
			ParameterKind = (AlertParamKind)Enum.Parse(typeof(AlertParamKind), kindName);

			string sValue = el.Attributes["Value"].Value;
			// GetAsXmlElement writes DataType only for FieldValue parameters, which restores their
			// original type; otherwise the kind decides, and Formatter is still null at this
			// point.
			if (el.HasAttribute("DataType"))
			{
				string sType = el.Attributes["DataType"].Value;
				m_Value = GetParseValue(sValue, sType);
			}
			else
			{
				m_Value = GetParseValue(sValue, ParameterKind);
			}

			DependentProps = (ParameterKind < AlertParamKind.AnyValue);
			ValueReadOnly = true;
		}

		// -----------------------------------------------------------------------------
		// properties 
		// -----------------------------------------------------------------------------
		[DataMember]
		public string Id { get; set; }
		[DataMember]
		public AlertParamKind ParameterKind { get; set; }
		[DataMember]
		public bool DependentProps { get; set; }
		[DataMember]
		public string Formula { get; set; }
		[DataMember]
		public Formatter Formatter { get; set; }
		[DataMember]
		public bool ValueReadOnly { get; set; }
		[DataMember]
		public string Caption { get; set; }
		[DataMember]
		public Dictionary<string, string> Properties { get; set; }


		// -----------------------------------------------------------------------------
		public string CellLocation
		{
			get
			{
				// Filled from Id on first read and never reassigned, so a later change to Id does
				// not reach it.
				if (m_CellLocation == null)
				{
					m_CellLocation = Id;
				}
				return m_CellLocation;
			}
		}

		// -----------------------------------------------------------------------------
		public object Value
		{
			get
			{
				return m_Value;
			}

			set
			{
				// This is a reference comparison, so two separately boxed equal numbers still
				// count as different and are assigned.
				if (m_Value == value)
				{
					return;
				}
				m_Value = value;
			}
		}

		// -----------------------------------------------------------------------------
		// props for serialization
		// -----------------------------------------------------------------------------
		[DataMember(Order = 0)]
		public string SValue
		{
			get
			{
				// Field and Item values travel through FieldInfoVal and ItemInfoVal instead.
				// ParameterKind has no Order, so the data-contract serializer reads it before
				// these ordered members and their setters can rely on it.
				if (ParameterKind == AlertParamKind.Field || ParameterKind == AlertParamKind.Item)
				{
					return null;
				}
				if (m_Value == null)
				{
					return null;
				}
				return m_Value.ToString();
			}
			set
			{
				if (ParameterKind == AlertParamKind.Field || ParameterKind == AlertParamKind.Item)
				{
					return;
				}
				// An Operator value serializes as its enum name, for example "Bigger", which
				// AceOperator.Parse maps back to the shared instance.
				m_Value = GetParseValue(value, ParameterKind);
			}
		}
		// -----------------------------------------------------------------------------
		[DataMember(Order = 1)]
		public FieldInfo FieldInfoVal
		{
			get
			{
				if (ParameterKind != AlertParamKind.Field)
				{
					return null;
				}
				if (m_Value == null)
				{
					return null;
				}
				// A value that is already a FieldInfo passes through, and a Field is converted
				// using its FullSymbol and Symbol; any other type yields null.
				if (m_Value is FieldInfo)
				{
					return m_Value as FieldInfo;
				}
				Field f = m_Value as Field;
				if (f == null)
				{
					return null;
				}
				return new FieldInfo(f.FullSymbol, f.Symbol);
			}
			set
			{
				if (ParameterKind != AlertParamKind.Field)
				{
					return;
				}

				if (value == null)
				{
					m_Value = null;
				}
				else
				{
					// After deserialization the value is a FieldInfo, not a Field, and
					// FormattedValue and Value4Sheet handle both.
					m_Value = new FieldInfo(value);
				}
			}
		}
		// -----------------------------------------------------------------------------
		[DataMember(Order = 2)]
		public ItemInfo ItemInfoVal
		{
			get
			{
				if (ParameterKind != AlertParamKind.Item)
				{
					return null;
				}
				// Null or an ItemInfo passes through, and anything else is cast to Item and
				// converted with an empty second argument.
				return m_Value == null || m_Value is ItemInfo ? (ItemInfo)m_Value : new ItemInfo(((Item)m_Value).FullSymbol, string.Empty);
			}
			set
			{
				if (ParameterKind != AlertParamKind.Item)
				{
					return;
				}
				// Stores the ItemInfo as given, so deserialized parameters hold ItemInfo rather
				// than Item.
				m_Value = value;
			}
		}

		// -----------------------------------------------------------------------------
		public string FormattedValue
		{
			get
			{
				// A null value shows as empty for every kind; List and the other unlisted kinds
				// throw.
				if (Value == null)
				{
					return string.Empty;
				}
				string formatted = null;

				switch (ParameterKind)
				{
					case AlertParamKind.Bool:
					case AlertParamKind.Number:
					case AlertParamKind.Text:
					case AlertParamKind.FieldValue:
						if (Formatter != null)
						{
							formatted = Formatter.ToString(Value, m_Value.GetType(), 100);
						}
						else
						{
							formatted = Value.ToString();
						}
						break;
					case AlertParamKind.Item:
						if (Value is ItemInfo)
						{
							// An ItemInfo shows its Name and skips the common return.
							return (Value as ItemInfo).Name;
						}
						formatted = Value.ToString();
						break;
					case AlertParamKind.Field:
						if (Value is FieldInfo)
						{
							formatted = (Value as FieldInfo).Name;
						}
						else
						{
							formatted = Value.ToString();
						}
						break;
					case AlertParamKind.Operator:
						// Operators show their HebName rather than their sign.
						formatted = (Value as AceOperator).HebName;
						break;
					default:
						throw new ArgumentException("bad or unhandle type " + ParameterKind);
				}
				return formatted;
			}
		}

		// -----------------------------------------------------------------------------
		public object Value4Sheet
		{
			get
			{
				// Item and Field give their Symbol and operators their enum name; the info types
				// and all other kinds return the stored value unchanged.
				switch (ParameterKind)
				{
					case AlertParamKind.Item:
						if (m_Value is Item)
						{
							return (m_Value as Item).Symbol;
						}
						break;
					case AlertParamKind.Field:
						if (m_Value is Field)
						{
							return (m_Value as Field).Symbol;
						}
						break;
					case AlertParamKind.Operator:
						if (m_Value is AceOperator)
						{
							return m_Value.ToString();
						}
						break;
				}
				return m_Value;
			}
		}

		// -----------------------------------------------------------------------------
		public string GetProperty(string key)
		{
			if (Properties == null || string.IsNullOrEmpty(key))
			{
				return null;
			}
			string val;
			// The key is lowercased before the lookup, so only lowercase stored keys are ever
			// found; a missing key returns null.
			string lower = key.ToLower();
			if (Properties.TryGetValue(lower, out val))
			{
				if (val != null)
				{
					return val;
				}
			}
			return val;
		}

		// -----------------------------------------------------------------------------
		string GetDefaultCaption()
		{
			switch (ParameterKind)
			{
				case AlertParamKind.Bool:
					return "כן/לא";
				case AlertParamKind.Number:
					return "מספר";
				case AlertParamKind.Text:
					return "טקסט";
				case AlertParamKind.Item:
					return "נייר";
				case AlertParamKind.Field:
					return "שדה";
				case AlertParamKind.Operator:
					return "אופרטור";
				case AlertParamKind.List:
					return "רשימה";
				default:
					throw new ArgumentException("bad or unhandle type " + ParameterKind);
			}
		}

		// ---------------------------------------------------------------
		public object GetParseValue(string sval, string stype)
		{
			// Empty text gives null for every type. stype is matched by substring without regard
			// to case, and "field" is checked before "item", so a type name containing both is
			// treated as a field.
			if (string.IsNullOrEmpty(sval))
			{
				return null;
			}
			string lower = stype.ToLower();
			if (lower.Contains("field"))
			{
				return GetParseValue(sval, AlertParamKind.Field);
			}
			else if (lower.Contains("item"))
			{
				return GetParseValue(sval, AlertParamKind.Item);
			}
			else if (lower.Contains("aceoperator"))
			{
				return GetParseValue(sval, AlertParamKind.Operator);
			}
			else
			{
				// Only the remaining names go through Type.GetType, and a name it cannot resolve
				// raises AceException; for example "System.Decimal" resolves, and "12.5" then
				// converts with the current culture.
				var type = Type.GetType(stype, false, false);
				if (type == null)
				{
					throw new AceException("Alerts - bad parameter datatype " + stype);
				}
				return Convert.ChangeType(sval, type);
			}
		}

		// ---------------------------------------------------------------
		public object GetParseValue(string sval, AlertParamKind pKind)
		{
			if (string.IsNullOrEmpty(sval))
			{
				return null;
			}
			// Empty text has already become null, so an empty Text value is stored as null, not
			// "".
			if (pKind == AlertParamKind.Text)
			{
				return sval;
			}

			switch (pKind)
			{
				case AlertParamKind.Bool:
					return bool.Parse(sval);
				case AlertParamKind.Number:
					return decimal.Parse(sval);
				case AlertParamKind.FieldValue:
					// With a format string the text is converted to the Formatter's data type and
					// any failure gives null; without one, TryParseBlind guesses a type and the
					// raw string is the fallback.
					if (Formatter != null && Formatter.FormatString != null)
					{
						object val;
						try
						{
							val = Convert.ChangeType(sval, Formatter.GetDataType());
						}
						catch
						{
							val = null;
						}
						return val;
					}
					else
					{
						object val;
						if (Misc.Misc.TryParseBlind(sval, out val))
						{
							return val;
						}
						return sval;
					}
				case AlertParamKind.Item:
					return new Item(sval);
				case AlertParamKind.Field:
					return new Field(sval);
				case AlertParamKind.Operator:
					// Unknown operator text throws AceException.
					return AceOperator.Parse(sval);
				default:
					throw new ArgumentException("bad or unhandle type " + pKind);
			}
		}

		// -----------------------------------------------------------------------------
		public void CopyTo(AlertParameter ap)
		{
			// Properties and Formatter are shared by reference, and Id is not copied at all.
			ap.Properties = this.Properties;
			ap.ParameterKind = this.ParameterKind;
			ap.Caption = this.Caption;
			ap.ValueReadOnly = this.ValueReadOnly;
			ap.DependentProps = this.DependentProps;
			ap.Formula = this.Formula;
			ap.Formatter = this.Formatter;
			ap.Value = this.Value;
		}

		// ---------------------------------------------------------------
		public XmlElement GetAsXmlElement(XmlDocument doc)
		{
			string sval;
			if (Value == null)
			{
				// A null value is written as an empty Value attribute, which the parse methods
				// turn back into null.
				sval = string.Empty;
			}
			else if (Value is Field)
			{
				sval = ((Field)Value).ToString();
			}
			else if (Value is Item)
			{
				sval = ((Item)Value).ToString();
			}
			else
			{
				sval = Value.ToString();
			}

			XmlElement el = doc.CreateElement("Param");
			el.SetAttribute("Id", Id);
			el.SetAttribute("Kind", ParameterKind.ToString());
			// Only FieldValue needs its runtime type recorded, because every other kind can be
			// parsed from Kind alone.
			if (ParameterKind == AlertParamKind.FieldValue && Value != null)
			{
				el.SetAttribute("DataType", Value.GetType().ToString());
			}
			el.SetAttribute("Value", sval);

			return el;
		}

		public override bool Equals(object obj)
		{
			// Default equality includes the value and the property contents.
			return Equals(obj, true);
		}

		// ------------------------------------------------------------------
		/// <summary>
		/// compare between AlertParameter
		/// withValue = also compare Value
		/// ------------------------------------------------------------------
		public virtual bool Equals(object obj, bool withValue)
		{
			AlertParameter param = obj as AlertParameter;
			if (param == null)
			{
				return false;
			}

			if (! this.Id.Equals(param.Id))
			{
				return false;
			}
			if (this.ParameterKind != param.ParameterKind)
			{
				return false;
			}

			// Captions compare with null awareness: two null captions are equal.
			if (this.Caption == null && param.Caption != null)
			{
				return false;
			}
			if (this.Caption != null && ! this.Caption.Equals(param.Caption))
			{
				return false;
			}

			if (! string.Equals(this.Formula, param.Formula))
			{
				return false;
			}

			// Both sides must agree on having Properties and on their count, but the entries
			// themselves are compared only when withValue is set.
			if (this.Properties == null != (param.Properties == null))
			{
				return false;
			}
			if (this.Properties != null)
			{
				if (this.Properties.Count != param.Properties.Count)
				{
					return false;
				}
			}

			if (withValue)
			{
				// The stored values are compared with the stored type's own Equals.
				if (this.m_Value == null != (param.Value == null))
				{
					return false;
				}
				if (this.m_Value != null)
				{
					if (! this.m_Value.Equals(param.Value))
					{
						return false;
					}
				}

				if (! DictionaryExt.EqualsTo(this.Properties, param.Properties))
				{
					return false;
				}
			}
			return true;
		}
	}

	//----------------------------------------------------------------------------------
	[DataContract(Namespace = "")]
	public class AlertTemplateInfo
	{
		public AlertTemplateInfo(string caption, bool changeMode, string alertMessage, string description, bool iscluster)
		{
			Caption = caption;
			ChangeMode = changeMode;
			AlertMessage = alertMessage;
			Description = description;
			IsCluster = iscluster;
		}
		// -----------------------------------------------------------------------------
		[DataMember]
		public string Name { get; set; }
		[DataMember]
		public bool ChangeMode { get; internal set; }
		[DataMember]
		public string Caption { get; private set; }
		[DataMember]
		public string AlertMessage { get; private set; }
		[DataMember]
		public string Description { get; private set; }
		[DataMember]
		public bool IsCluster { get; set; }

		// ------------------------------------------------------------------
		/// <summary>
		/// True if equals (all properties)
		/// ------------------------------------------------------------------
		public override bool Equals(object obj)
		{
			AlertTemplateInfo info = obj as AlertTemplateInfo;
			if (info == null)
			{
				return false;
			}

			// Name takes no part in equality, so templates that differ only by Name are equal.
			return info.ChangeMode == this.ChangeMode &&
				info.Caption == this.Caption &&
				info.IsCluster.Equals(this.IsCluster) &&
				info.AlertMessage == this.AlertMessage &&
				info.Description == this.Description;
		}

		// ------------------------------------------------------------------
		public override int GetHashCode()
		{
			// XORs the same fields Equals compares and skips nulls, so equal templates hash alike.
			int hash = ChangeMode.GetHashCode();
			if (Caption != null)
			{
				hash ^= Caption.GetHashCode();
			}
			if (AlertMessage != null)
			{
				hash ^= AlertMessage.GetHashCode();
			}
			if (Description != null)
			{
				hash ^= Description.GetHashCode();
			}
			hash ^= IsCluster.GetHashCode();

			return hash;
		}
	}

	// -----------------------------------------------------------------------------
	[DataContract(Namespace = "")]
	public class AlertsOccurred
	{
		[DataMember]
		public AlertToShow[] Alerts;
		[DataMember]
		public DateTime MaxOccurredTime;

		public AlertsOccurred()
		{
			// Starts at the earliest possible time, so any real occurrence time compares as later.
			MaxOccurredTime = DateTime.MinValue;
		}
	}

	// ***********************************************************************************
	[DataContract(Namespace = "")]
	public class AlertToShow : AlertBase
	{
		/// <summary>
		/// The AlertBase copy constructor makes a full copy, including identity and the action
		/// list, and then the display fields are set.
		/// </summary>
		public AlertToShow(Alert alert, DateTime displayTime)
			: base(alert)
		{
			DisplayTime = displayTime;
			IsClusterAlert = alert.IsClusterAlert;
		}

		// -----------------------------------------------------------------------------
		[DataMember]
		public DateTime DisplayTime { get; set; }

		/// <summary>
		/// False unless set, since the constructor does not assign it.
		/// </summary>
		[DataMember]
		public bool InPauseDisplay { get; set; }

		[DataMember]
		public bool IsClusterAlert { get; set; }

		public string FullMessage
		{
			get
			{
				// For example, a display time of 09:15:00 and an alert from today at 09:14:58 with
				// message "X" give "09:15:00 - (09:14:58) X " with a trailing space.
				return string.Format("{0:HH:mm:ss} - ({1}) {2} ", DisplayTime, this.OccurTimeString, this.Message);
			}
		}
	}
}
