/*
 * Reads template contents out of a sheet's XML and hands them to the caller as structs and strings
 * allocated from the book. Data validations come from the sheet's own dataValidations element.
 * Pictures and drawing anchors come from the drawing part that GetDrawing reaches through the
 * sheet's drawing relationship. Every count/get pair re-reads its list on each call, so an index
 * stays valid only while the sheet is unchanged between the calls. DeleteImage drops a picture
 * and, unless the book's non-delete flag is set, any relationships and parts left unused. The
 * small Get* mappers turn attribute strings into the integer codes the caller switches on.
 */
namespace XlsxCrt
{
	using System;
	using System.Linq;
	using System.Xml.Linq;

	// Template contents: data validations, pictures, shapes and text boxes.
	internal static unsafe partial class Module1
	{
		public static readonly XNamespace NS_XDR = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
		public static readonly XNamespace NS_A = "http://schemas.openxmlformats.org/drawingml/2006/main";

		// The theme colours by the index of CXlsxDrawTxBody_r.nThemeColor (a run names lt1, dk1, lt2, dk2 also bg1, tx1, bg2, tx2).
		public static readonly string[] SCHEME_COLORS = { "", "lt1", "dk1", "lt2", "dk2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink" };

		// Data validations.
		static XElement[] DataValidations(CXlsxSheetData* pSheetData)
		{
			XElement dataValidations = Sheet(pSheetData).GetElement("dataValidations", false);
			return (dataValidations == null) ? new XElement[0] : dataValidations.Elements(CXlsxSheet.NS + "dataValidation").ToArray();
		}

		public static int GetDataValidationCount(CXlsxSheetData* pSheetData)
		{
			return DataValidations(pSheetData).Length;
		}

		public static CT_dataValidation* GetDataValidation(CXlsxSheetData* pSheetData, int i)
		{
			XElement[] list = DataValidations(pSheetData);
			// An index outside the list gives null rather than throwing.
			if (i < 0 || i >= list.Length)
			{
				return null;
			}
			CXlsxBook book = Sheet(pSheetData).m_Book;
			XElement elem = list[i];
			CT_dataValidation* p = (CT_dataValidation*)book.Alloc((uint)sizeof(CT_dataValidation));
			// Absent attributes are passed as "" so each field gets a string built from text.
			p->strType.psz = book.Str((string)elem.Attribute("type") ?? "");
			p->strOperator.psz = book.Str((string)elem.Attribute("operator") ?? "");
			p->strAllowBlank.psz = book.Str(Flag(elem, "allowBlank"));
			p->strShowInputMessage.psz = book.Str(Flag(elem, "showInputMessage"));
			p->strShowErrorMessage.psz = book.Str(Flag(elem, "showErrorMessage"));
			p->strErrorTitle.psz = book.Str((string)elem.Attribute("errorTitle") ?? "");
			p->strError.psz = book.Str((string)elem.Attribute("error") ?? "");
			p->strPromptTitle.psz = book.Str((string)elem.Attribute("promptTitle") ?? "");
			p->strPrompt.psz = book.Str((string)elem.Attribute("prompt") ?? "");
			p->strSqref.psz = book.Str((string)elem.Attribute("sqref") ?? "");
			// A missing formula1 or formula2 element leaves that pointer null.
			p->pFormula1 = NewXstring(book, elem.Element(CXlsxSheet.NS + "formula1"));
			p->pFormula2 = NewXstring(book, elem.Element(CXlsxSheet.NS + "formula2"));
			return p;
		}

		// An xsd:boolean attribute as the "1" or "0" that _wtoi reads ("" when absent).
		static string Flag(XElement elem, string strName)
		{
			string str = (string)elem.Attribute(strName) ?? "";
			// "true" gives "1", "false" gives "0", and any other text such as "1" passes through
			// unchanged.
			return (str == "true") ? "1" : (str == "false") ? "0" : str;
		}

		static CT_Xstring* NewXstring(CXlsxBook book, XElement elem)
		{
			if (elem == null)
			{
				return null;
			}
			CT_Xstring* p = (CT_Xstring*)book.Alloc((uint)sizeof(CT_Xstring));
			p->strValue.psz = book.Str(elem.Value);
			return p;
		}

		public static int GetValidationType(char* psz)
		{
			// The result is the position in the list, so "list" gives 3; an unknown or empty name
			// gives -1, which is raised to 0 and shares the code of "none".
			return Math.Max(0, Array.IndexOf(new[] { "none", "whole", "decimal", "list", "date", "time", "textLength", "custom" }, new string(psz)));
		}

		public static int GetValidationOperator(char* psz)
		{
			// Same scheme as the type, so an unknown operator shares 0 with "between".
			return Math.Max(0, Array.IndexOf(new[] { "between", "notBetween", "equal", "notEqual", "greaterThan", "lessThan", "greaterThanOrEqual", "lessThanOrEqual" }, new string(psz)));
		}

		// Drawings: the part of the sheet's <drawing r:id>, null when it has none.
		static XDocument GetDrawing(CXlsxSheet sheet, out string strPart)
		{
			strPart = null;
			XElement drawing = sheet.GetElement("drawing", false);
			if (drawing != null)
			{
				// The target is resolved from the sheet's part; when it cannot be resolved,
				// strPart stays null and no drawing is loaded.
				strPart = sheet.m_Book.m_Package.GetRelTarget(sheet.m_strPart, (string)drawing.Attribute(CXlsxSheet.NS_R + "id"));
			}
			return (strPart == null) ? null : sheet.m_Book.m_Package.GetXml(strPart);
		}

		static XElement[] GetPictures(XDocument doc)
		{
			// Descendants also finds pictures nested inside group shapes.
			return (doc == null) ? new XElement[0] : doc.Root.Descendants(NS_XDR + "pic").ToArray();
		}

		static string GetPictureName(XElement pic)
		{
			return (string)pic.Element(NS_XDR + "nvPicPr").Element(NS_XDR + "cNvPr").Attribute("name");
		}

		public static int GetImageNames(CXlsxSheetData* pSheetData, char** ppsz)
		{
			string strPart;
			XElement[] pics = GetPictures(GetDrawing(Sheet(pSheetData), out strPart));
			// With ppsz null only the count is returned; otherwise each name's first 64 characters
			// at most go into ppsz[i].
			for (int i = 0; ppsz != null && i < pics.Length; i++)
			{
				string strName = GetPictureName(pics[i]);
				for (int n = 0; n < strName.Length && n < 64; n++)
				{
					ppsz[i][n] = strName[n];
				}
			}
			return pics.Length;
		}

		public static int DeleteImage(CXlsxSheetData* pSheetData, char* psz)
		{
			CXlsxSheet sheet = Sheet(pSheetData);
			CXlsxPackage package = sheet.m_Book.m_Package;
			string strPart;
			XDocument doc = GetDrawing(sheet, out strPart);
			string strName = new string(psz);
			XElement pic = GetPictures(doc).FirstOrDefault(e => GetPictureName(e) == strName);
			if (pic == null)
			{
				return 0;
			}
			// A picture that sits directly under an anchor takes its anchor with it, so no empty
			// anchor is left; a picture inside a group removes only itself.
			if (pic.Parent.Parent == doc.Root)
			{
				pic.Parent.Remove();
			}
			else
			{
				pic.Remove();
			}
			XDocument rels = package.GetRels(strPart, false);
			// A nonzero non-delete flag, or a drawing without relationships, keeps all
			// relationships and files.
			if (sheet.m_Book.m_bImageNonDelete != 0 || rels == null)
			{
				return 1;
			}
			// The relationships only the picture used go, and the parts no relationship points to any more.
			foreach (XAttribute id in pic.DescendantsAndSelf().Attributes().Where(a => a.Name.Namespace == CXlsxSheet.NS_R))
			{
				// The picture is already detached, so the Any check sees only the ids that other
				// drawing elements still use; those relationships stay.
				XElement rel = rels.Root.Elements().FirstOrDefault(e => (string)e.Attribute("Id") == id.Value);
				if (rel == null || doc.Root.Descendants().Attributes().Any(a => a.Name.Namespace == CXlsxSheet.NS_R && a.Value == id.Value))
				{
					continue;
				}
				rel.Remove();
				// Targets are relative to the drawing part, and external targets are not parts of
				// the package.
				string strTarget = CXlsxPackage.ResolveTarget(strPart, (string)rel.Attribute("Target"));
				// The relationship is removed first, so IsRelTarget finds only other users; a
				// media file shared with another drawing stays.
				if ((string)rel.Attribute("TargetMode") != "External" && !IsRelTarget(package, strTarget))
				{
					package.Remove(strTarget);
				}
			}
			return 1;
		}

		// True when a relationship of some part points to strTarget.
		static bool IsRelTarget(CXlsxPackage package, string strTarget)
		{
			// The source part comes from the rels name; for example,
			// "xl/drawings/_rels/drawing1.xml.rels" loses ".rels" and then "_rels/", which gives
			// "xl/drawings/drawing1.xml".
			foreach (string strRels in package.m_Names.Where(s => s.EndsWith(".rels")).ToList())
			{
				string strSource = strRels.Substring(0, strRels.Length - 5).Replace("_rels/", "");
				if (package.GetXml(strRels).Root.Elements().Any(e => (string)e.Attribute("TargetMode") != "External" && CXlsxPackage.ResolveTarget(strSource, (string)e.Attribute("Target")) == strTarget))
				{
					return true;
				}
			}
			return false;
		}

		public static int SetImageFileNonDelete(int hBook, int v)
		{
			// DeleteImage reads this flag on every later call for the book.
			Book(hBook).m_bImageNonDelete = v;
			return 1;
		}

		// Shapes and text boxes: the anchors of the sheet's drawing, in document order.
		static XElement[] GetAnchors(CXlsxSheetData* pSheetData)
		{
			string strPart;
			XDocument doc = GetDrawing(Sheet(pSheetData), out strPart);
			// Only root children whose local name ends in "Anchor" count, and their order is the
			// pos used by GetDrawValue.
			return (doc == null) ? new XElement[0] : doc.Root.Elements().Where(e => e.Name.LocalName.EndsWith("Anchor")).ToArray();
		}

		public static int GetDrawCount(CXlsxSheetData* pSheetData)
		{
			return GetAnchors(pSheetData).Length;
		}

		public static CXlsxDrawValue* GetDrawValue(CXlsxSheetData* pSheetData, int pos)
		{
			XElement[] anchors = GetAnchors(pSheetData);
			if (pos < 0 || pos >= anchors.Length)
			{
				return null;
			}
			CXlsxBook book = Sheet(pSheetData).m_Book;
			CXlsxDrawValue* p = (CXlsxDrawValue*)book.Alloc((uint)sizeof(CXlsxDrawValue));
			// An anchor without a text body keeps this default of 1.
			p->nAlcV = 1;
			XElement txBody = anchors[pos].Elements().Elements(NS_XDR + "txBody").FirstOrDefault();
			if (txBody == null)
			{
				return p;
			}
			XElement bodyPr = txBody.Element(NS_A + "bodyPr");
			// "t" maps to 1, "ctr" to 2 and "b" to 3; an absent or other value gives IndexOf -1
			// and is raised to 1.
			p->nAlcV = Math.Max(1, 1 + Array.IndexOf(new[] { "t", "ctr", "b" }, (string)bodyPr.Attribute("anchor")));
			// Index 0 of the code table catches -1, so no vert attribute gives 0; "vert" gives 5,
			// "vert270" 4, "eaVert" 1 and "wordArtVert" 7.
			p->nRot = new[] { 0, 5, 4, 1, 7 }[1 + Array.IndexOf(new[] { "vert", "vert270", "eaVert", "wordArtVert" }, (string)bodyPr.Attribute("vert"))];
			p->nStyle = GetBool(bodyPr.Attribute("anchorCtr"));
			XElement[] paras = txBody.Elements(NS_A + "p").ToArray();
			// pText is set only when some a:t has text; the runs are joined per paragraph and the
			// paragraphs by "\n", so paragraphs "A" and "B" give "A\nB". Descendants also picks up
			// a:t inside fields, which the run arrays skip.
			if (paras.Any(e => e.Descendants(NS_A + "t").Any(t => t.Value.Length > 0)))
			{
				p->pText = book.Str(string.Join("\n", paras.Select(e => string.Concat(e.Descendants(NS_A + "t").Select(t => t.Value)))));
			}
			// Two parallel views are built: paragraphs and runs carry the formatting, while the
			// CT_txBody tree carries only the run text. Index i and n address the same paragraph
			// and run in both.
			p->pTxBody = (CT_txBody*)book.Alloc((uint)sizeof(CT_txBody));
			p->paragraphs = NewArray(book, paras.Length);
			p->pTxBody->_base.items = NewArray(book, paras.Length);
			for (int i = 0; i < paras.Length; i++)
			{
				XElement[] runs = paras[i].Elements(NS_A + "r").ToArray();
				XElement pPr = paras[i].Element(NS_A + "pPr");
				CXlsxDrawTxBody_p* pPara = (CXlsxDrawTxBody_p*)book.Alloc((uint)sizeof(CXlsxDrawTxBody_p));
				pPara->strAlign.psz = book.Str((pPr == null) ? null : (string)pPr.Attribute("algn"));
				pPara->runs = NewArray(book, runs.Length);
				CT_p* pP = (CT_p*)book.Alloc((uint)sizeof(CT_p));
				pP->_base.items = NewArray(book, runs.Length);
				for (int n = 0; n < runs.Length; n++)
				{
					pPara->runs.pData[n] = NewRun(book, runs[n]);
					CT_r* pR = (CT_r*)book.Alloc((uint)sizeof(CT_r));
					pR->pText = NewXstring(book, runs[n].Element(NS_A + "t"));
					pP->_base.items.pData[n] = pR;
				}
				p->paragraphs.pData[i] = pPara;
				p->pTxBody->_base.items.pData[i] = pP;
			}
			return p;
		}

		static CXlsxArray NewArray(CXlsxBook book, int n)
		{
			CXlsxArray a;
			// The size is n pointers, so a body with no paragraphs asks Alloc for zero bytes.
			a.pData = (void**)book.Alloc((uint)(n * sizeof(void*)));
			a.nCount = (uint)n;
			return a;
		}

		static int GetBool(XAttribute attr)
		{
			// An absent attribute casts to null and gives 0.
			return ((string)attr == "1" || (string)attr == "true") ? 1 : 0;
		}

		static int GetVal(XElement elem, string strName)
		{
			// A missing child element or val attribute gives 0.
			return (int?)elem.Element(NS_A + strName)?.Attribute("val") ?? 0;
		}

		// A text run as GetTextBoxData reads it.
		static CXlsxDrawTxBody_r* NewRun(CXlsxBook book, XElement r)
		{
			CXlsxDrawTxBody_r* p = (CXlsxDrawTxBody_r*)book.Alloc((uint)sizeof(CXlsxDrawTxBody_r));
			p->strText.psz = book.Str((string)r.Element(NS_A + "t") ?? "");
			XElement rPr = r.Element(NS_A + "rPr");
			if (rPr == null)
			{
				return p;
			}
			// The latin typeface is preferred, and the East Asian one is used only when latin is
			// absent.
			XElement font = rPr.Element(NS_A + "latin") ?? rPr.Element(NS_A + "ea");
			p->strFontName.psz = book.Str((font == null) ? null : (string)font.Attribute("typeface"));
			p->strULine.psz = book.Str((string)rPr.Attribute("u"));
			// DrawingML sizes are in hundredths of a point, so 1100 means 11 pt; no sz gives 0.
			p->nFontSize = (int?)rPr.Attribute("sz") ?? 0;
			p->nItalic = GetBool(rPr.Attribute("i"));
			p->nBold = GetBool(rPr.Attribute("b"));
			XElement fill = rPr.Element(NS_A + "solidFill");
			XElement srgbClr = (fill == null) ? null : fill.Element(NS_A + "srgbClr");
			XElement schemeClr = (fill == null) ? null : fill.Element(NS_A + "schemeClr");
			if (srgbClr != null)
			{
				p->strColorRGB.psz = book.Str((string)srgbClr.Attribute("val"));
			}
			if (schemeClr != null)
			{
				// The bg and tx aliases become lt and dk first, so "tx1" becomes "dk1" and gives
				// 2. A name not in SCHEME_COLORS gives 0. An RGB colour and a theme colour can
				// both be set.
				p->nThemeColor = Math.Max(0, Array.IndexOf(SCHEME_COLORS, ((string)schemeClr.Attribute("val")).Replace("bg", "lt").Replace("tx", "dk")));
				// These hold the raw val of the schemeClr children, such as 75000, or 0 when the
				// child is absent.
				p->nLumMod = GetVal(schemeClr, "lumMod");
				p->nLumOff = GetVal(schemeClr, "lumOff");
				p->nShade = GetVal(schemeClr, "shade");
			}
			return p;
		}

		public static int GetTextAlign(char* psz)
		{
			switch (new string(psz))
			{
				case "ctr":
					return 1;
				case "r":
					return 5;
				case "l":
				// An empty align counts as left, the same as "l"; any value not listed, such as
				// "just", gives -1.
				case "":
					return 6;
			}
			return -1;
		}

		public static int GetFontULine(char* psz)
		{
			switch (new string(psz))
			{
				case "none":
					return 0;
				case "dbl":
					return 2;
			}
			// Any other value, including "sng" and the empty string, gives 1.
			return 1;
		}

		public static int IsTextEmpty(char* psz)
		{
			// A null pointer and an empty string both count as empty.
			return (psz == null || *psz == '\0') ? 1 : 0;
		}
	}
}
