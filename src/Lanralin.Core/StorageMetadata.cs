/*
 * Reads and writes the XML storage format for user data files. The file has a Storage root whose
 * first child is a Metadata element; Metadata holds the file attributes, an optional
 * ExternalDataFile element and a Fields list, and the root may also hold a Data section.
 * LoadFromFile checks the root, builds a UserFileInfo from the metadata and then reads the field
 * list; SaveMetadataToXml and FieldToXml write the same attribute names back. XlsFieldReference
 * parses and formats spreadsheet cell references for Xls-backed fields. UserFileInfo carries the
 * file identity and compares by its symbol@namespace form.
 */
namespace Lanralin.Core
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Xml;
	using System.IO;
	using System.Diagnostics;
	using System.Text.RegularExpressions;

	public class StorageMetadata
	{
		public const string FileRootElement = "Storage";
		public const string MetaRootElement = "Metadata";
		public const string FieldsElement = "Fields";
		public const string DataRootElement = "Data";

		/// <summary>
		/// Returns the file description and hands back the parsed field list through fields; fields
		/// stays null if any step throws. The metadata element is taken as the root's first child,
		/// so its position matters. A Data element is only checked for here, not read.
		/// </summary>
		public static UserFileInfo LoadFromFile(string fileName, string relFolder, bool isLocal, out List<FieldInfo> fields)
		{
			fields = null;

			Trace.Assert(!String.IsNullOrEmpty(fileName));

			XmlDocument doc = new XmlDocument();
			// A null resolver keeps XmlDocument from fetching external resources, such as a
			// referenced DTD, while loading.
			doc.XmlResolver = null;
			doc.Load(fileName);

			var elRoot = doc.DocumentElement;

			if (elRoot == null)
			{
				throw new Exception("Storage file has no data ");
			}

			if (elRoot.Name != FileRootElement)
			{
				// A root named Spread gets its own message, so users of the older format see why
				// the file is refused.
				if (elRoot.Name == "Spread")
				{
					throw new Exception("FarPoint Storage file is obsolete and its not supported anymore");
				}
				throw new Exception("Contains bad root element: " + elRoot.Name);
			}

			UserFileInfo fileInfo = LoadInfoFromXml(elRoot, isLocal, relFolder);

			// LoadInfoFromXml always passes a null file name, so the path is set here afterwards.
			// DataFullFileName later resolves a relative external data path against this path.
			fileInfo.FileName = fileName;

			XmlElement elMeta = elRoot.FirstChild as XmlElement;
			fields = LoadFieldsFromXml(fileInfo, elMeta);

			// An external data file and an inline Data section exclude each other. DataFileName
			// here comes from the ExternalDataFile element.
			XmlNode data = elRoot.SelectSingleNode(DataRootElement) as XmlElement;
			if (!String.IsNullOrEmpty(fileInfo.DataFileName) && data != null)
			{
				throw new Exception("Storage file " + fileName + " must not contain data section if ExternalDataFile is set.");
			}
			return fileInfo;
		}

		/// <summary>
		/// When isLocalFile has a value it overrides the IsLocal attribute; when it is null the
		/// attribute decides, and a missing attribute means local. relFolder is the starting
		/// namespace, and a Folder or NameSpace attribute can replace it.
		/// </summary>
		public static UserFileInfo LoadInfoFromXml(XmlElement elRoot, bool? isLocalFile, string relFolder)
		{
			if (elRoot.Name != FileRootElement)
			{
				throw new Exception("bad xml: missing root 'Storage' element ");
			}
			string symbol = null;
			bool acct = false;
			string fldr = relFolder;
			bool isUserNS = false;

			bool isLocal = true;
			if (isLocalFile.HasValue)
			{
				isLocal = isLocalFile.Value;
			}
			var userFileType = UserFileType.Xml;


			// Assumes the first child is an element; a text or comment node in that position gives
			// null.
			var elMeta = elRoot.FirstChild as XmlElement;
			if (elMeta.HasAttributes)
			{
				var str = elMeta.GetAttribute("Symbol");
				if ((String.IsNullOrEmpty(symbol)) && (!String.IsNullOrEmpty(str)))
				{
					symbol = str;
				}

				str = elMeta.GetAttribute("Folder");
				if (!String.IsNullOrEmpty(str))
				{
					// A Folder attribute is only expected when the caller passed no folder.
					Trace.Assert(fldr == null);
					fldr = str;
				}

				if (!isLocalFile.HasValue)
				{
					str = elMeta.GetAttribute("IsLocal");
					if (!String.IsNullOrEmpty(str))
					{
						isLocal = Boolean.Parse(str);
					}
				}

				str = elMeta.GetAttribute("NameSpace");
				if (!String.IsNullOrEmpty(str))
				{
					// NameSpace wins over both relFolder and Folder because it is read later. It
					// also marks the namespace as user-defined, which tells SaveMetadataToXml to
					// write it back as NameSpace rather than Folder.
					fldr = str;
					isUserNS = true;
				}

				str = elMeta.GetAttribute("DataFileKind");
				if (!String.IsNullOrEmpty(str))
				{
					// Xlsx is mapped to the Xls enum value, so both spellings load as
					// UserFileType.Xls.
					if (str == "Xlsx")
					{
						str = "Xls";
					}
					if (!Enum.TryParse(str, out userFileType))
					{
						throw new AceException("Bad DataFileKind attribute ");
					}
				}

				str = elMeta.GetAttribute("IsAccount");
				if (!String.IsNullOrEmpty(str))
				{
					acct = Boolean.Parse(str);
				}
			}

			// Symbol is the only metadata attribute that must be present.
			if (String.IsNullOrEmpty(symbol))
			{
				throw new Exception("bad xml: missing symbol attribute ");
			}

			// The path starts at the root's parent, the document node, and searches every
			// descendant. So the first ExternalDataFile anywhere in the document is used, such as
			// the one SaveMetadataToXml writes inside Metadata. Text made only of whitespace
			// counts as absent.
			var el = elRoot.SelectSingleNode("..//ExternalDataFile") as XmlElement;
			string edf = null;
			if (el != null && !String.IsNullOrEmpty(el.InnerText.Trim()))
			{
				edf = el.InnerText.Trim();
			}

			// Caption is left null so that UserFileInfo falls back to the symbol; LoadFromFile
			// fills in the file name afterwards.
			var fileInfo = new UserFileInfo(
				symbol: symbol,
				nameSpace: fldr,
				isUserNS: isUserNS,
				userFileType: userFileType,
				isLocal: isLocal,
				isAccount: acct,
				caption: null,
				fileName: null,
				extDataFile: edf);
			return fileInfo;
		}

		/// <summary>
		/// Builds Storage/Metadata with attributes, an optional ExternalDataFile element and the
		/// Fields list, then appends it as the document root. saveAll adds Folder and IsLocal,
		/// which LoadInfoFromXml can also take from its arguments. Any exception is logged and
		/// becomes false, including the one XmlDocument throws when doc already has a root element.
		/// </summary>
		public static bool SaveMetadataToXml(XmlDocument doc, UserFileInfo info, List<FieldInfo> fields, bool saveAll)
		{
			if (info == null)
			{
				throw new AceException("Storge must be open ");
			}
			bool ok;

			try
			{
				XmlElement metadata = doc.CreateElement(MetaRootElement);
				metadata.SetAttribute("Symbol", info.Symbol);
				if (!String.IsNullOrEmpty(info.NameSpace))
				{
					// A user namespace is always written as NameSpace. Any other namespace is
					// written as Folder, and only with saveAll, which matches how LoadInfoFromXml
					// sets IsUserNS.
					if (info.IsUserNS)
					{
						metadata.SetAttribute("NameSpace", info.NameSpace);
					}
					else if (saveAll)
					{
						metadata.SetAttribute("Folder", info.NameSpace);
					}
				}
				if (saveAll)
				{
					metadata.SetAttribute("IsLocal", info.IsLocal.ToString());
				}
				metadata.SetAttribute("DataFileKind", info.UserFileType.ToString());
				metadata.SetAttribute("IsAccount", info.IsAccount.ToString());
				metadata.SetAttribute("FileName", info.FileName);

				if (!String.IsNullOrEmpty(info.DataFileName))
				{
					// The external data file is left out when saveAll is false and its path equals
					// the storage file path apart from the extension, compared without regard to
					// case. For example, d/rates.xlsx stored next to d/rates.xml is not written.
					if (saveAll || String.Compare(Path.ChangeExtension(info.DataFileName, ""), Path.ChangeExtension(info.FileName, ""), true) != 0)
					{
						var el = doc.CreateElement("ExternalDataFile");
						el.InnerText = info.DataFileName.ToString();
						metadata.AppendChild(el);
					}
				}

				XmlElement fldElements = GetFieldsAsElements(doc, fields);
				metadata.AppendChild(fldElements);

				XmlElement stgEl = doc.CreateElement(FileRootElement);
				stgEl.AppendChild(metadata);

				doc.AppendChild(stgEl);
				ok = true;
			}
			catch (Exception ex)
			{
				Logger.WriteException(ex, "Failed to create " + info.FileName);
				ok = false;
			}
			return ok;
		}

		/// <summary>
		/// Reads every Field under Metadata/Fields in document order. Returns an empty list when
		/// there are none, and throws on the first field whose parse reports an error.
		/// </summary>
		public static List<FieldInfo> LoadFieldsFromXml(UserFileInfo info, XmlElement elMeta)
		{
			List<FieldInfo> fields = new List<FieldInfo>();
			var nl = elMeta.SelectNodes("Fields/Field");
			UserFieldInfo efi;
			string error;
			foreach (XmlNode node in nl)
			{
				error = LoadFieldFromXml(info, node as XmlElement, out efi);
				if (!String.IsNullOrEmpty(error))
				{
					throw new AceException("bad field: " + error);
				}
				fields.Add(efi);
			}
			return fields;
		}

		/// <summary>
		/// Returns null on success with field set, or an error message with field left null. Name
		/// falls back to Caption. Xls files also need FieldKeyRef and FieldColumn, which
		/// XlsFieldReference.TryParse parses. The field's source is the constant Storage, and
		/// whether it can be edited follows the file.
		/// </summary>
		static string LoadFieldFromXml(UserFileInfo fileInfo, XmlElement el, out UserFieldInfo field)
		{
			field = null;

			XmlAttributeCollection attribs = el.Attributes;
			string sym = attribs["Symbol"].Value;
			string name = null;
			if (el.HasAttribute("Name") && attribs["Name"] != null)
			{
				name = attribs["Name"].Value;
			}

			if (name == null && el.HasAttribute("Caption") && attribs["Caption"] != null)
			{
				name = attribs["Caption"].Value;
			}

			string hdr = null;
			if (el.HasAttribute("Header") && attribs["Header"] != null)
			{
				hdr = attribs["Header"].Value;
			}

			string fmt = null;
			if (el.HasAttribute("Format") && attribs["Format"] != null)
			{
				fmt = attribs["Format"].Value;
			}

			XlsFieldReference xlsRef = null;
			if (fileInfo.UserFileType == UserFileType.Xls)
			{
				if (!el.HasAttribute("FieldKeyRef") || attribs["FieldKeyRef"] == null)
				{
					return "Bad xlsx storage - no FieldKeyRef attribute";
				}
				if (!el.HasAttribute("FieldColumn") || attribs["FieldColumn"].Value == null)
				{
					return "Bad xlsx storage - no FieldColumn attribute";
				}

				var err = XlsFieldReference.TryParse(attribs["FieldKeyRef"].Value, attribs["FieldColumn"].Value, out xlsRef);
				if (err != null)
				{
					return err;
				}
			}

			field = new UserFieldInfo(sym, fileInfo.NameSpace, name, hdr, FileRootElement, fileInfo.IsEditable, fmt, xlsRef);
			return null;
		}

		/// <summary>
		/// Every entry is expected to be a UserFieldInfo, as Trace.Assert checks. The Fields
		/// element is returned unattached, and the caller places it in the document.
		/// </summary>
		public static XmlElement GetFieldsAsElements(XmlDocument doc, List<FieldInfo> fields)
		{
			XmlElement fldElements = doc.CreateElement(FieldsElement);
			UserFieldInfo udf;
			XmlElement element;
			foreach (FieldInfo fi in fields)
			{
				udf = fi as UserFieldInfo;
				Trace.Assert(udf != null);
				element = doc.CreateElement("Field");
				FieldToXml(udf, element);
				fldElements.AppendChild(element);
			}
			return fldElements;
		}

		/// <summary>
		/// Writes the attributes that LoadFieldFromXml reads back. Symbol is always written; Name,
		/// Header and Format only when they are not empty; FieldKeyRef and FieldColumn only for
		/// spreadsheet references. FieldKeyRef comes from XlsFieldKeyReference.ToString, whose
		/// sheet:column-row[.context] form TryParse accepts.
		/// </summary>
		public static void FieldToXml(UserFieldInfo efi, XmlElement el)
		{
			el.SetAttribute("Symbol", efi.Symbol);
			if (!String.IsNullOrEmpty(efi.Name))
			{
				el.SetAttribute("Name", efi.Name);
			}

			if (!String.IsNullOrEmpty(efi.Header))
			{
				el.SetAttribute("Header", efi.Header);
			}

			if (efi.Formatter != null & !String.IsNullOrEmpty(efi.Formatter.FormatString))
			{
				el.SetAttribute("Format", efi.Formatter.FormatString);
			}

			if (efi.Reference != null)
			{
				el.SetAttribute("FieldKeyRef", efi.Reference.KeyRef.ToString());
				el.SetAttribute("FieldColumn", efi.Reference.FieldColumn);
			}
		}

		/// <summary>
		/// Finds the Field element with the given Symbol under Metadata/Fields below the document
		/// root, and returns null when no field matches. parentEl receives the Fields element so
		/// that callers can add or remove field elements.
		/// </summary>
		public static XmlElement GetFieldElement(XmlDocument doc, string fldSymbol, out XmlElement parentEl)
		{
			if (doc == null)
			{
				throw new AceException("Metadata file must be open ");
			}

			string path = string.Format("{0}/{1}", MetaRootElement, FieldsElement);
			parentEl = doc.DocumentElement.SelectSingleNode(path) as XmlElement;
			// The symbol is quoted through ToXPathLiteral so that quotes inside it cannot end the
			// literal early.
			path = string.Format("Field[@Symbol={0}]", ToXPathLiteral(fldSymbol));
			return parentEl.SelectSingleNode(path) as XmlElement;
		}

		/// <summary>
		/// Builds an XPath string literal for any text. It uses single quotes when the text has
		/// none, double quotes when it has single but no double quotes, and otherwise a concat of
		/// pieces. For a'b"c the result is concat('a',"'",'b"c'), and null becomes the empty
		/// literal.
		/// </summary>
		static string ToXPathLiteral(string value)
		{
			if (value == null)
			{
				return "''";
			}
			if (value.IndexOf('\'') == -1)
			{
				return "'" + value + "'";
			}
			if (value.IndexOf('"') == -1)
			{
				return "\"" + value + "\"";
			}
			return "concat('" + value.Replace("'", "',\"'\",'") + "')";
		}
	}


	public class UserFieldInfo : FieldInfo
	{
		/// <summary>
		/// A shared empty field: the symbol is empty and there is no format string, so it gets the
		/// default text formatter.
		/// </summary>
		public static readonly UserFieldInfo Empty = new UserFieldInfo(string.Empty, null, null, null, null, isEditable: true, fmtStr: null, reference: null);
		/// <summary>
		/// Shorthand for a field that cannot be edited and has no spreadsheet reference.
		/// </summary>
		public UserFieldInfo(string symbol, string nameSpace, string name, string header, string source, string fmtStr) :
			this(symbol, nameSpace, name, header, source, false, fmtStr, null)
		{

		}
		// user defined field, thus no type is given
		public UserFieldInfo(string symbol, string nameSpace, string name, string header, string source, bool isEditable, string fmtStr, XlsFieldReference reference) :
			base(symbol, nameSpace, name, header, source, null, null, null, false, isEditable, 0)
		{

			// Without a format string the field is text, with a default Formatter and DataType
			// string. A format string is first tried in the old syntax, then taken as a new-style
			// format.
			if (String.IsNullOrEmpty(fmtStr))
			{
				Formatter = new Formatter();
				DataType = typeof(string);
			}
			else
			{
				Formatter format;
				if (Formatter.TryParseOldFormatter(fmtStr, out format))
				{
					Formatter = format;
				}
				else
				{
					Formatter = new Formatter(fmtStr);
				}
			}
			Reference = reference;
			SetMissingProps();
			// The converter is looked up after SetMissingProps, so it matches the DataType in
			// effect at that point.
			Converter = System.ComponentModel.TypeDescriptor.GetConverter(DataType);
			if (Converter == null)
			{
				throw new AceException("No converter for type " + DataType.FullName);
			}
		}
		public XlsFieldReference Reference { get; set; }

		public System.ComponentModel.TypeConverter Converter
		{
			get; private set;
		}

		/// <summary>
		/// Delegates to Misc.TryCangeType with this field's DataType; convertedData is only
		/// meaningful when true is returned.
		/// </summary>
		public bool TryConvert(object data, out object convertedData)
		{
			convertedData = null;
			if (!Lanralin.Misc.Misc.TryCangeType(data, this.DataType, out convertedData))
			{
				return false;
			}
			return true;
		}

	}

	/// <summary>
	/// Points a field at a spreadsheet column. It is paired with an XlsFieldKeyReference that
	/// locates the sheet, the item key column and the first data row.
	/// </summary>
	public class XlsFieldReference
	{
		public string FieldColumn { get; internal set; }
		public XlsFieldKeyReference KeyRef { get; internal set; }

		/// <summary>
		/// Returns a reference one column to the right that shares the same XlsFieldKeyReference
		/// instance. For example, C gives D and Z gives AA. A null input gives null.
		/// </summary>
		public static XlsFieldReference CreateNextColumn(XlsFieldReference existRef)
		{
			if (existRef == null)
			{
				return null;
			}
			var newRef = new XlsFieldReference();
			newRef.KeyRef = existRef.KeyRef;
			char lastChar = existRef.FieldColumn.Last();
			string lbl = existRef.FieldColumn;
			if (!String.IsNullOrEmpty(lbl))
			{
				int col = ExcelColumnLabelToNumber(lbl);
				col++;
				lbl = ExcelColumnNumberToLabel(col);
			}
			newRef.FieldColumn = lbl;
			return newRef;
		}

		/// <summary>
		/// Reads the label as base 26 with A=1 through Z=26, so AB is 1*26+2 = 28. The label is
		/// upper-cased first.
		/// </summary>
		static int ExcelColumnLabelToNumber(string columnName)
		{
			if (String.IsNullOrEmpty(columnName))
			{
				throw new ArgumentNullException("columnName");
			}

			char[] colChars = columnName.ToUpperInvariant().ToCharArray();

			var number = 0;

			for (var i = 0; i < colChars.Length; i++)
			{
				number *= 26;
				number += (colChars[i] - 'A') + 1;
			}

			return number;
		}

		/// <summary>
		/// The inverse of ExcelColumnLabelToNumber, in base 26 with no zero digit. For 27 the first
		/// modulo is 0, giving A; the dividend becomes 1 and gives A again, so the result is AA. A
		/// number of 0 or less gives an empty string.
		/// </summary>
		static string ExcelColumnNumberToLabel(int columnNumber)
		{
			var dividend = columnNumber;
			var columnName = String.Empty;
			int modulo;
			while (dividend > 0)
			{
				modulo = (dividend - 1) % 26;
				columnName = String.Concat("ABCDEFGHIJKLMNOPQRSTUVWXYZ"[modulo], columnName);
				dividend = ((dividend - modulo) / 26);
			}
			return columnName;
		}

		/// <summary>
		/// Returns null on success or an error message. keyRef has the form sheet:column-row with
		/// an optional .context column; for example, Sheet1:A1.B gives sheet Sheet1, item column A,
		/// first row 1 and context B. Columns are upper-cased and the row must be positive. After
		/// trimming, fieldColumn must contain letters only.
		/// </summary>
		public static string TryParse(string keyRef, string fieldColumn, out XlsFieldReference fieldRef)
		{
			fieldRef = null;
			XlsFieldKeyReference keyInfo = new XlsFieldKeyReference();
			Match match = Regex.Match(keyRef, "^([^:]+):([a-zA-Z]+)([0-9]+)(\\.([a-zA-Z]+))?$");
			if (!match.Success)
			{
				return "Illegal Xlsx Field key reference";
			}
			keyInfo.SheetName = match.Groups[1].Value;
			keyInfo.ItemColumn = match.Groups[2].Value.ToUpper();
			int rowNum;
			// int.TryParse also fails on digits too large for an int, which produces the bad row
			// number message.
			if (!int.TryParse(match.Groups[3].Value, out rowNum) || rowNum <= 0)
			{
				return "Illegal Xlsx Field key refrence - bad row number";
			}
			keyInfo.FirstRow = rowNum;
			var ctxGrp = match.Groups[5].Value;
			if (String.IsNullOrEmpty(ctxGrp))
			{
				keyInfo.ContextColumn = null;
			}
			else
			{
				keyInfo.ContextColumn = ctxGrp.Trim().ToUpper();
			}

			fieldColumn = fieldColumn.Trim().ToUpper();
			match = Regex.Match(fieldColumn, "^[A-Z]+$");
			if (!match.Success)
			{
				return "Illegal Xlsx Field column";
			}

			fieldRef = new XlsFieldReference();
			fieldRef.FieldColumn = fieldColumn;
			fieldRef.KeyRef = keyInfo;
			return null;
		}

		/// <summary>
		/// Default layouts on Sheet1 with the keys in column A starting at row 1. With an account,
		/// the context is column B and the value is column C; otherwise the value is column B.
		/// </summary>
		public static XlsFieldReference GetDefault(int index, bool withAccount)
		{
			XlsFieldReference fieldRef = null;
			if (withAccount)
			{
				TryParse("Sheet1:A1.B", "C", out fieldRef);
			}
			else
			{
				TryParse("Sheet1:A1", "B", out fieldRef);
			}
			return fieldRef;
		}

		/// <summary>
		/// An empty FieldColumn on this instance skips the column check, so it matches any column
		/// of other. The key references must still compare equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			XlsFieldReference other = obj as XlsFieldReference;
			if (other == null)
			{
				return false;
			}
			if (!String.IsNullOrEmpty(FieldColumn))
			{
				if (!FieldColumn.Equals(other.FieldColumn))
				{
					return false;
				}
			}
			return KeyRef.Equals(other.KeyRef);
		}

		/// <summary>
		/// XORs the hashes of the parts that are set; null parts add nothing.
		/// </summary>
		public override int GetHashCode()
		{
			int rv = 0;
			if (FieldColumn != null)
			{
				rv ^= FieldColumn.GetHashCode();
			}
			if (KeyRef != null)
			{
				rv ^= KeyRef.GetHashCode();
			}
			return rv;
		}
	}

	public class XlsFieldKeyReference
	{
		public string SheetName { get; internal set; }
		public int FirstRow { get; internal set; }
		public string ContextColumn { get; internal set; }
		public string ItemColumn { get; internal set; }
		/// <summary>
		/// FirstRow is always compared. SheetName and ItemColumn are compared only when set on this
		/// instance, so an empty value here matches any value in other. Context columns are
		/// compared whenever either side has one, so null equals an empty string but not B.
		/// </summary>
		public override bool Equals(object obj)
		{
			XlsFieldKeyReference other = obj as XlsFieldKeyReference;
			if (other == null)
			{
				return false;
			}
			if (!FirstRow.Equals(other.FirstRow))
			{
				return false;
			}
			if (!String.IsNullOrEmpty(SheetName))
			{
				if (!SheetName.Equals(other.SheetName))
				{
					return false;
				}
			}
			if (!String.IsNullOrEmpty(ItemColumn))
			{
				if (!ItemColumn.Equals(other.ItemColumn))
				{
					return false;
				}
			}
			if (!String.IsNullOrEmpty(ContextColumn) || !String.IsNullOrEmpty(other.ContextColumn))
			{
				if (!String.Equals(ContextColumn, other.ContextColumn))
				{
					return false;
				}
			}
			return true;
		}

		public override int GetHashCode()
		{
			int rv = FirstRow.GetHashCode();
			if (SheetName != null)
			{
				rv ^= SheetName.GetHashCode();
			}
			if (ItemColumn != null)
			{
				rv ^= ItemColumn.GetHashCode();
			}
			if (ContextColumn != null)
			{
				rv ^= ContextColumn.GetHashCode();
			}
			return rv;
		}
		/// <summary>
		/// Produces the form that TryParse reads, for example Sheet1:A1.B, and adds the dot part
		/// only when ContextColumn is set.
		/// </summary>
		public override string ToString()
		{
			StringBuilder ret = new StringBuilder();
			ret.Append(SheetName);
			ret.Append(':');
			ret.Append(ItemColumn);
			ret.Append(FirstRow);
			if (ContextColumn != null)
			{
				ret.Append('.');
				ret.Append(ContextColumn);
			}
			return ret.ToString();
		}
	}

	public class UserFileInfo
	{
		/// <summary>
		/// Parameterless defaults are empty strings, a user namespace, local, not an account and
		/// type Xls. IsEditable stays false, and no validation runs.
		/// </summary>
		public UserFileInfo()
		{
			this.Caption = this.NameSpace = this.Symbol = this.FileName = string.Empty;
			this.IsUserNS = true;
			this.IsLocal = true;
			this.IsAccount = false;
			this.UserFileType = UserFileType.Xls;
		}

		public UserFileInfo(UserFileInfo ufi) :
			this(ufi.Symbol, ufi.NameSpace, ufi.IsUserNS, ufi.Caption, ufi.IsLocal, ufi.IsAccount, ufi.UserFileType, ufi.FileName, ufi.DataFileName)
		{

		}

		public UserFileInfo(string symbol, string nameSpace, bool isUserNS, string caption, bool isLocal, bool isAccount, UserFileType userFileType, string fileName)
			:
			this(symbol, nameSpace, isUserNS, caption, isLocal, isAccount, userFileType, fileName, null)
		{

		}

		/// <summary>
		/// Symbol is required, may not contain @ because FullSymbol uses @ as the separator, and is
		/// stored lowercase. The namespace is validated in lowercase form but stored as passed.
		/// FileName is lowercased, the caption defaults to the symbol, and only Xml files are
		/// editable.
		/// </summary>
		public UserFileInfo(string symbol, string nameSpace, bool isUserNS, string caption, bool isLocal, bool isAccount, UserFileType userFileType, string fileName, string extDataFile)
		{
			if (String.IsNullOrEmpty(symbol) || symbol.IndexOf('@') != -1)
			{
				throw new Exception("Field - Bad or missing symbol name");
			}
			this.Symbol = symbol.ToLower();

			this.NameSpace = nameSpace;
			if (nameSpace != null)
			{
				nameSpace = nameSpace.ToLower();
			}
			if (!Field.IsValidNamspace(nameSpace))
			{
				throw new Exception("Field: Invalid namespace name");
			}

			IsUserNS = isUserNS;
			this.FileName = fileName;
			if (this.FileName != null)
			{
				this.FileName = this.FileName.ToLower();
			}
			this.IsLocal = isLocal;
			this.Caption = caption;
			if (String.IsNullOrEmpty(caption))
			{
				this.Caption = this.Symbol;
			}


			this.UserFileType = userFileType;
			this.DataFileName = extDataFile;
			this.IsEditable = (userFileType == UserFileType.Xml);
			this.IsAccount = isAccount;
		}

		public string Symbol { get; set; }

		public string NameSpace { get; set; }

		public string FullSymbol
		{
			get
			{
				if (!String.IsNullOrEmpty(NameSpace))
				{
					return String.Format("{0}@{1}", Symbol, NameSpace);
				}
				return Symbol;
			}
		}
		public bool IsUserNS { get; set; }
		public string Caption { get; set; }
		public string FileName { get; set; }

		public bool IsLocal { get; set; }

		public bool IsAccount { get; private set; }

		public bool IsEditable { get; set; }

		/// <summary>
		/// The backing field of DataFileName. Setting the value through the property also clears
		/// the cached full path; assigning this field directly does not.
		/// </summary>
		public string m_DataFile;
		public string DataFileName
		{
			get
			{
				return m_DataFile;
			}

			set
			{
				m_DataFile = value;
				m_DataFullFileName = null;
			}
		}



		private string m_DataFullFileName;
		/// <summary>
		/// Resolved on first read and cached. A rooted data path is used as is, a relative one is
		/// combined with the directory of FileName, and with no data file the result is null. A
		/// relative path without a FileName stays null and is tried again on the next read.
		/// Changing FileName later does not clear the cache.
		/// </summary>
		public string DataFullFileName
		{
			get
			{
				if (String.IsNullOrEmpty(m_DataFullFileName))
				{
					if (String.IsNullOrEmpty(m_DataFile))
					{
						m_DataFullFileName = null;
					}
					else
					{
						if (Path.IsPathRooted(m_DataFile))
						{
							m_DataFullFileName = m_DataFile;
						}
						else if (!String.IsNullOrEmpty(FileName))
						{
							string dir = Path.GetDirectoryName(FileName);
							m_DataFullFileName = Path.Combine(dir, m_DataFile);
						}
					}
				}
				return m_DataFullFileName;
			}
		}

		public UserFileType UserFileType { get; private set; }


		/// <summary>
		/// Two infos are equal when their FullSymbol strings match exactly, which matches
		/// GetHashCode. The namespace keeps the casing it was given, so rates@User and rates@user
		/// are not equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			UserFileInfo ufi = obj as UserFileInfo;
			if (ufi == null)
			{
				return false;
			}
			return this.FullSymbol.Equals(ufi.FullSymbol);
		}

		public override int GetHashCode()
		{
			return this.FullSymbol.GetHashCode();
		}
	}
}
