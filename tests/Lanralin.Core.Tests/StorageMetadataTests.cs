/*
 * Tests loading, validating and saving storage metadata XML, and parsing spreadsheet field
 * references. Each test instance creates its own temporary folder and deletes it with its contents
 * in Dispose. Load writes the XML into that folder before calling StorageMetadata.LoadFromFile, so
 * relative data-file names resolve against it.
 */
namespace Lanralin.Core.Tests
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml;
	using Xunit;

	public class StorageMetadataTests : IDisposable
	{
		readonly string m_Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public StorageMetadataTests()
		{
			Directory.CreateDirectory(m_Folder);
		}

		public void Dispose()
		{
			Directory.Delete(m_Folder, true);
		}

		UserFileInfo Load(string xml, out List<FieldInfo> fields)
		{
			string file = Path.Combine(m_Folder, "st.xml");
			File.WriteAllText(file, xml);
			return StorageMetadata.LoadFromFile(file, null, true, out fields);
		}

		[Fact]
		public void StoragesAreLoaded()
		{
			List<FieldInfo> fields;
			UserFileInfo xml = Load("<Storage><Metadata Symbol='Bonds' NameSpace='my' DataFileKind='Xml' IsAccount='true'><Fields>"
				+ "<Field Symbol='yld' Name='Yield' Format='number' /><Field Symbol='note' Caption='Note' /></Fields></Metadata><Data /></Storage>", out fields);
			// The full symbol lowercases the metadata symbol and appends '@' and the namespace, so
			// Bonds in my becomes "bonds@my".
			Assert.Equal(new object[] { "bonds@my", true, UserFileType.Xml, true, true }, new object[] { xml.FullSymbol, xml.IsUserNS, xml.UserFileType, xml.IsAccount, xml.IsEditable });
			Assert.Equal(new[] { "yld@my", "note@my" }, fields.ConvertAll(f => f.FullSymbol));
			// Format 'number' gives a double field with the shared default number formatter. A
			// field with no format stays a string and takes its Caption as Name when Name is
			// absent.
			Assert.Same(Formatter.DefaultNumber, fields[0].Formatter);
			Assert.Equal(typeof(double), fields[0].DataType);
			Assert.Equal(typeof(string), fields[1].DataType);
			Assert.Equal("Note", fields[1].Name);

			UserFileInfo xls = Load("<Storage><Metadata Symbol='rates' DataFileKind='Xlsx'><ExternalDataFile>data.xlsx</ExternalDataFile><Fields>"
				+ "<Field Symbol='px' FieldKeyRef='Sheet1:a2.b' FieldColumn='c' /></Fields></Metadata></Storage>", out fields);
			// DataFileKind Xlsx maps to UserFileType.Xls, and the external data file is resolved
			// beside the metadata file.
			Assert.Equal(UserFileType.Xls, xls.UserFileType);
			Assert.Equal(Path.Combine(m_Folder, "data.xlsx"), xls.DataFullFileName);
			XlsFieldReference reference = ((UserFieldInfo)fields[0]).Reference;
			// Key reference and column come back uppercased, so 'a2.b' and 'c' read back as "A2.B"
			// and "C".
			Assert.Equal("Sheet1:A2.B", reference.KeyRef.ToString());
			Assert.Equal("C", reference.FieldColumn);
		}

		[Fact]
		public void BadStoragesAreRefused()
		{
			List<FieldInfo> fields;
			Assert.Equal("Contains bad root element: Other", Assert.Throws<Exception>(() => Load("<Other />", out fields)).Message);
			Assert.Contains("obsolete", Assert.Throws<Exception>(() => Load("<Spread />", out fields)).Message);
			Assert.Contains("missing symbol", Assert.Throws<Exception>(() => Load("<Storage><Metadata IsLocal='true' /></Storage>", out fields)).Message);
			// Assert.Throws matches the exact type, so this case throws AceException while the
			// others throw plain Exception.
			Assert.Contains("no FieldKeyRef", Assert.Throws<AceException>(() => Load("<Storage><Metadata Symbol='s' DataFileKind='Xls'><Fields><Field Symbol='px' FieldColumn='c' />"
				+ "</Fields></Metadata></Storage>", out fields)).Message);
			Assert.Contains("must not contain data section", Assert.Throws<Exception>(() => Load("<Storage><Metadata Symbol='s'><ExternalDataFile>d.xml</ExternalDataFile>"
				+ "</Metadata><Data /></Storage>", out fields)).Message);
		}

		[Fact]
		public void SavedMetadataIsReadBack()
		{
			var info = new UserFileInfo("Bonds", "my", true, null, true, false, UserFileType.Xml, "bonds.xml", "other.xml");
			var fields = new List<FieldInfo> { new UserFieldInfo("yld", "my", "Yield", "Y", "Storage", "percent"), new UserFieldInfo("it's", "my", "Quote", null, "Storage", null) };
			var doc = new XmlDocument();
			Assert.True(StorageMetadata.SaveMetadataToXml(doc, info, fields, false));

			// The data file name read back is the last constructor argument, "other.xml", and the
			// loaded fields compare equal to the originals.
			UserFileInfo back = StorageMetadata.LoadInfoFromXml(doc.DocumentElement, null, null);
			Assert.Equal(new object[] { info.FullSymbol, "other.xml" }, new object[] { back.FullSymbol, back.DataFileName });
			Assert.Equal(fields, StorageMetadata.LoadFieldsFromXml(back, (XmlElement)doc.DocumentElement.FirstChild));

			XmlElement parent;
			// A symbol containing an apostrophe is still located, and the out parameter returns
			// the enclosing Fields element.
			Assert.Equal("Quote", StorageMetadata.GetFieldElement(doc, "it's", out parent).GetAttribute("Name"));
			Assert.Equal("Fields", parent.Name);
		}

		[Fact]
		public void XlsReferencesAndConversions()
		{
			XlsFieldReference reference;
			// TryParse returns null on success and an error message otherwise: the key needs a
			// sheet and a cell, row 0 is rejected, and the column must be letters only, with
			// lowercase accepted.
			Assert.Equal("Illegal Xlsx Field key reference", XlsFieldReference.TryParse("Sheet1", "C", out reference));
			Assert.Equal("Illegal Xlsx Field key refrence - bad row number", XlsFieldReference.TryParse("Sheet1:A0", "C", out reference));
			Assert.Equal("Illegal Xlsx Field column", XlsFieldReference.TryParse("Sheet1:A1", "C1", out reference));
			Assert.Null(XlsFieldReference.TryParse("Sheet1:A1", "z", out reference));
			// Stepping past column z rolls over to AA.
			Assert.Equal("AA", XlsFieldReference.CreateNextColumn(reference).FieldColumn);
			Assert.Equal("Sheet1:A1.B C", XlsFieldReference.GetDefault(0, true).KeyRef + " " + XlsFieldReference.GetDefault(0, true).FieldColumn);
			XlsFieldReference.TryParse("Sheet1:A1", "A", out reference);
			// Stepping from column A gives a reference equal to GetDefault(0, false).
			Assert.Equal(XlsFieldReference.GetDefault(0, false), XlsFieldReference.CreateNextColumn(reference));
			XlsFieldReference withContext;
			XlsFieldReference.TryParse("Sheet1:A1.B", "A", out withContext);
			// The '.B' part of the key takes part in equality, checked in both directions.
			Assert.False(reference.Equals(withContext));
			Assert.False(withContext.Equals(reference));

			var field = new UserFieldInfo("yld", null, null, null, null, "number");
			object converted;
			// A 'number' field converts numeric text to a double and reports failure for text that
			// is not a number.
			Assert.True(field.TryConvert("12.5", out converted));
			Assert.Equal(12.5, converted);
			Assert.False(field.TryConvert("abc", out converted));
		}
	}
}
