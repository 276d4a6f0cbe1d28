/*
 * Holds a zip package in memory as raw bytes per entry, and parses an entry into an XDocument only
 * when GetXml asks for it, caching the result. A text snapshot of each parsed document lets
 * IsChanged tell whether it was edited. GetBytes re-serialises only changed or newly set documents
 * and returns the stored bytes otherwise. Save writes every name in m_Names through GetBytes. The
 * relationship and content-type helpers edit `_rels` parts and `[Content_Types].xml` through the
 * same cache, so their edits reach disk only through Save.
 */
namespace XlsxCrt
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.IO;
	using System.IO.Compression;
	using System.Text;
	using System.Xml;
	using System.Xml.Linq;

	// The package of a book: its parts by name, as read from the zip and written back to it.
	internal class CXlsxPackage
	{
		public const string NS_CT = "http://schemas.openxmlformats.org/package/2006/content-types";
		public const string NS_REL = "http://schemas.openxmlformats.org/package/2006/relationships";

		/// <summary>
		/// m_Names keeps the entry order for Save. A name may have bytes in m_Parts, a document in
		/// m_Docs, or both. m_Orig holds the unformatted text of a document as it was loaded. No
		/// entry there means the document was set rather than loaded, and it counts as changed.
		/// </summary>
		public List<string> m_Names = new List<string>();
		public Dictionary<string, byte[]> m_Parts = new Dictionary<string, byte[]>();
		public Dictionary<string, XDocument> m_Docs = new Dictionary<string, XDocument>();
		public Dictionary<string, string> m_Orig = new Dictionary<string, string>();

		public bool Load(string strFile)
		{
			try
			{
				using (ZipArchive zip = ZipFile.OpenRead(strFile))
				{
					foreach (ZipArchiveEntry entry in zip.Entries)
					{
						// Directory entries end in a slash and carry no data.
						if (entry.FullName.EndsWith("/"))
						{
							continue;
						}
						using (Stream s = entry.Open())
						using (MemoryStream ms = new MemoryStream())
						{
							s.CopyTo(ms);
							this.m_Names.Add(entry.FullName);
							this.m_Parts[entry.FullName] = ms.ToArray();
						}
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
			// Load fails when the file cannot be read as a zip or lacks `[Content_Types].xml`. An
			// exception partway through leaves the entries read so far in the lists.
			return this.m_Parts.ContainsKey("[Content_Types].xml");
		}

		public bool Exists(string strName)
		{
			return this.m_Parts.ContainsKey(strName) || this.m_Docs.ContainsKey(strName);
		}

		public XDocument GetXml(string strName)
		{
			XDocument doc;
			if (this.m_Docs.TryGetValue(strName, out doc))
			{
				return doc;
			}
			if (!this.m_Parts.ContainsKey(strName))
			{
				return null;
			}
			using (MemoryStream ms = new MemoryStream(this.m_Parts[strName]))
			{
				doc = XDocument.Load(ms, LoadOptions.PreserveWhitespace);
			}
			this.m_Docs[strName] = doc;
			// The snapshot is taken right after parsing, in the same unformatted form that
			// IsChanged later compares against.
			this.m_Orig[strName] = doc.ToString(SaveOptions.DisableFormatting);
			return doc;
		}

		public void SetXml(string strName, XDocument doc)
		{
			if (!this.m_Names.Contains(strName))
			{
				this.m_Names.Add(strName);
			}
			this.m_Docs[strName] = doc;
			// Dropping the snapshot marks the document as changed, so GetBytes serialises it.
			// While it is cached, any bytes in m_Parts for the name go unused.
			this.m_Orig.Remove(strName);
		}

		public void SetXml(string strName, string strXml)
		{
			this.SetXml(strName, XDocument.Parse(strXml, LoadOptions.PreserveWhitespace));
		}

		public void SetBytes(string strName, byte[] data)
		{
			if (!this.m_Names.Contains(strName))
			{
				this.m_Names.Add(strName);
			}
			this.m_Parts[strName] = data;
			// Removing the cached document makes GetBytes return these bytes instead of an older
			// parse.
			this.m_Docs.Remove(strName);
			this.m_Orig.Remove(strName);
		}

		public bool IsChanged(string strName)
		{
			XDocument doc;
			string strOrig;
			if (!this.m_Docs.TryGetValue(strName, out doc))
			{
				return false;
			}
			// True when there is no snapshot (the document came from SetXml) or the current text
			// differs from it. A part that was never parsed counts as unchanged.
			return !this.m_Orig.TryGetValue(strName, out strOrig) || strOrig != doc.ToString(SaveOptions.DisableFormatting);
		}

		public void Remove(string strName)
		{
			this.m_Names.Remove(strName);
			this.m_Parts.Remove(strName);
			this.m_Docs.Remove(strName);
			this.m_Orig.Remove(strName);
			// Remove also drops the part's Override entry from the content types.
			this.RemoveContentType(strName);
		}

		public byte[] GetBytes(string strName)
		{
			if (this.IsChanged(strName))
			{
				using (MemoryStream ms = new MemoryStream())
				{
					XmlWriterSettings settings = new XmlWriterSettings();
					// UTF8Encoding(false) writes no byte-order mark.
					settings.Encoding = new UTF8Encoding(false);
					using (XmlWriter writer = XmlWriter.Create(ms, settings))
					{
						XDocument doc = this.m_Docs[strName];
						if (doc.Declaration == null)
						{
							// A missing declaration is added to the cached document itself, so it
							// stays on later calls.
							doc.Declaration = new XDeclaration("1.0", "UTF-8", "yes");
						}
						doc.Save(writer);
					}
					return ms.ToArray();
				}
			}
			byte[] data;
			// Returns null for a name that has neither a changed document nor stored bytes.
			return this.m_Parts.TryGetValue(strName, out data) ? data : null;
		}

		public bool Save(string strFile)
		{
			try
			{
				// FileMode.Create overwrites any existing file.
				using (FileStream fs = new FileStream(strFile, FileMode.Create))
				using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create))
				{
					List<string> names = new List<string>(this.m_Names);
					names.Remove("[Content_Types].xml");
					// The content-types part is written as the first entry and the rest keep their
					// order.
					names.Insert(0, "[Content_Types].xml");
					foreach (string strName in names)
					{
						byte[] data = this.GetBytes(strName);
						using (Stream s = zip.CreateEntry(strName, CompressionLevel.Optimal).Open())
						{
							s.Write(data, 0, data.Length);
						}
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		// Relationships and content types.
		public static string RelsName(string strPart)
		{
			// Example: "xl/worksheets/sheet1.xml" gives n = 13 and
			// "xl/worksheets/_rels/sheet1.xml.rels". A name with no slash gives n = -1 and
			// "_rels/name.rels".
			int n = strPart.LastIndexOf('/');
			return strPart.Substring(0, n + 1) + "_rels/" + strPart.Substring(n + 1) + ".rels";
		}

		public static string ResolveTarget(string strPart, string strTarget)
		{
			if (strTarget.StartsWith("/"))
			{
				// A leading slash means a path from the package root, and it is stripped because
				// part names here have none.
				return strTarget.Substring(1);
			}
			List<string> path = new List<string>(strPart.Split('/'));
			// Relative targets start from the folder of strPart. For example, from
			// "xl/worksheets/sheet1.xml" the target "../drawings/drawing1.xml" leaves [xl,
			// worksheets], the ".." removes "worksheets", and the result is
			// "xl/drawings/drawing1.xml".
			path.RemoveAt(path.Count - 1);
			foreach (string s in strTarget.Split('/'))
			{
				if (s == "..")
				{
					// More ".." steps than there are folders make RemoveAt throw.
					path.RemoveAt(path.Count - 1);
				}
				else if (s != ".")
				{
					path.Add(s);
				}
			}
			return string.Join("/", path);
		}

		public XDocument GetRels(string strPart, bool bCreate)
		{
			string strName = RelsName(strPart);
			XDocument doc = this.GetXml(strName);
			if (doc == null && bCreate)
			{
				// A new relationships part starts empty and is registered through SetXml, so it
				// counts as changed and gets saved.
				doc = new XDocument(new XElement(XName.Get("Relationships", NS_REL)));
				this.SetXml(strName, doc);
			}
			return doc;
		}

		// The part that a relationship of strPart points to, null when none.
		public string GetRelTarget(string strPart, string strId)
		{
			XDocument rels = this.GetRels(strPart, false);
			if (rels == null)
			{
				return null;
			}
			foreach (XElement rel in rels.Root.Elements())
			{
				if ((string)rel.Attribute("Id") == strId)
				{
					return ResolveTarget(strPart, (string)rel.Attribute("Target"));
				}
			}
			return null;
		}

		public string AddRel(string strPart, string strType, string strTarget)
		{
			XDocument rels = this.GetRels(strPart, true);
			int n = 1;
			// Picks the lowest unused rIdN, so with rId1 and rId3 present it returns rId2. The
			// target is stored as given, not resolved.
			while (rels.Root.Elements().Any(e => (string)e.Attribute("Id") == "rId" + n))
			{
				n++;
			}
			string strId = "rId" + n;
			rels.Root.Add(new XElement(XName.Get("Relationship", NS_REL), new XAttribute("Id", strId), new XAttribute("Type", strType), new XAttribute("Target", strTarget)));
			return strId;
		}

		public void SetContentType(string strPart, string strType)
		{
			XDocument ct = this.GetXml("[Content_Types].xml");
			// Removing first keeps a single Override per part. Part names gain a leading slash, as
			// in PartName "/xl/workbook.xml".
			this.RemoveContentType(strPart);
			ct.Root.Add(new XElement(XName.Get("Override", NS_CT), new XAttribute("PartName", "/" + strPart), new XAttribute("ContentType", strType)));
		}

		public void RemoveContentType(string strPart)
		{
			XDocument ct = this.GetXml("[Content_Types].xml");
			if (ct != null)
			{
				ct.Root.Elements(XName.Get("Override", NS_CT)).Where(e => (string)e.Attribute("PartName") == "/" + strPart).Remove();
			}
		}
	}
}
